using SOLMEVIO.Switchyard.Core;
using SOLMEVIO.Switchyard.Core.Status;

namespace SOLMEVIO.Switchyard.ViewModels;

/// <summary>
/// The outcome of storing or removing a token.
/// </summary>
/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="Message">What to tell the user, in one sentence.</param>
public sealed record CredentialResult(bool Ok, string Message);

/// <summary>
/// Turns the user's entry of their access token into a stored credential, and back into an absence of one.
/// </summary>
/// <remarks>
/// <para>
/// It is deliberately small: one question (is this a token?), one answer per storage failure, one
/// user-visible sentence. The token is written to the credential store; when the <c>AZDO_PAT</c>
/// environment variable is set, that is used first.
/// </para>
/// </remarks>
public sealed class CredentialService
{
    /// <summary>Longest string offered as a token. Anything longer is certainly pasted code or a file's contents.</summary>
    public const int MaxLength = 1000;

    /// <summary>The credential store that is written to and read from.</summary>
    public ICredentialStore Store { get; }

    /// <param name="store">The store to write to.</param>
    public CredentialService(ICredentialStore store) { Store = store; }

    /// <summary>
    /// Whether <paramref name="token"/> looks like a token. Returns null when it does, otherwise one reason.
    /// </summary>
    public static string? Validate(string? token)
    {
        // Null and whitespace-only input stop here, which is what makes token! in Save non-null.
        if (string.IsNullOrWhiteSpace(token)) return "Enter the token.";
        // Trimming serves the checks only: Save stores the untrimmed value, and surrounding
        // whitespace does not count toward the 1000.
        var t = token.Trim();
        if (t.Length > MaxLength) return "That is too long to be an Azure DevOps token.";
        // Only printable ASCII from '!' to '~' passes, so an inner space, tab, control character
        // or non-ASCII letter such as 'é' fails.
        if (t.Any(c => c is <= ' ' or > '~')) return "A token has no spaces, line breaks or special characters. Paste it again without extra text.";
        return null;
    }

    /// <summary>Stores <paramref name="token"/> as given: no trimming, because any change would alter the value the user pasted.</summary>
    public CredentialResult Save(string? token)
    {
        var problem = Validate(token);
        if (problem is not null) return new CredentialResult(false, problem);
        // Checking CanWrite first gives the user the environment-variable advice instead of a
        // storage exception.
        if (!Store.CanWrite) return new CredentialResult(false, "No place to store a token is available on this computer. Set the AZDO_PAT environment variable instead.");
        // Only these three exception types become a failed result; any other propagates to the
        // caller.
        try { Store.Set(new Secret(token!)); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or NotSupportedException or ArgumentException)
        { return new CredentialResult(false, "The token could not be stored: " + ex.Message); }
        // Report what will actually be used, not just what was recorded: if AZDO_PAT is already set the pasted
        // token is stored but not consulted, and the person must be told.
        var env = Environment.GetEnvironmentVariable(AppInfo.PatEnvironmentVariable);
        // A whitespace-only AZDO_PAT counts as unset.
        return new CredentialResult(true, string.IsNullOrWhiteSpace(env)
            ? "The token is stored in the Windows Credential Manager for this Windows user."
            : "The token is stored, but the AZDO_PAT environment variable is set and is used first.");
    }

    /// <summary>Removes any stored credential; the environment variable is untouched. Idempotent.</summary>
    public CredentialResult Clear()
    {
        // Both outcomes are Ok, so calling Clear twice reports success both times.
        try { return Store.Clear() ? new CredentialResult(true, "The stored token was removed.") : new CredentialResult(true, "There was no stored token to remove."); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        { return new CredentialResult(false, "The stored token could not be removed: " + ex.Message); }
    }

    /// <summary>
    /// Which source would be used right now, by description, or null when none holds a token. Reads only,
    /// so it is safe to call often.
    /// </summary>
    public string? ActiveSource()
    {
        try
        {
            // A chained store reports the source Resolve picked; any other store reports its own
            // description only while it holds a secret.
            return Store is ChainedCredentialStore chain ? chain.Resolve().source?.Description : Store.Get() is not null ? Store.Description : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>A one-sentence summary of the active credential. Never includes a token.</summary>
    public string StatusText()
    {
        var source = ActiveSource();
        return source is null ? "No token is set." : "A token is available from: " + source + ".";
    }

    /// <summary>The current credential, with its storage failures swallowed, for a caller that only wants to know whether one exists.</summary>
    public Secret? TryGetToken()
    {
        // Only Win32Exception is turned into null; other failures still propagate.
        try { return Store.Get(); }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }
}

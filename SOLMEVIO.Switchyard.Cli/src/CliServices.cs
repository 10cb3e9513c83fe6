using SOLMEVIO.Switchyard.Core.Licensing;
using SOLMEVIO.Switchyard.Core.Status;
using SOLMEVIO.Switchyard.Licensing;

namespace SOLMEVIO.Switchyard.Cli;

/// <summary>
/// The injection surface for the CLI: outside-world dependencies — credentials, the
/// Azure DevOps wire, the token prompt, Git, licensing — are members, so tests
/// substitute fakes without touching the network or the keyboard.
/// </summary>
public sealed class CliServices
{
    public ChainedCredentialStore Credentials { get; init; } = ChainedCredentialStore.Default();

    /// <summary>null → live HTTPS; tests pass a fake handler.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>Reads the Azure DevOps personal access token; injectable for tests.</summary>
    public Func<string?> ReadSecret { get; init; } = ConsoleSecretReader.Read;

    public IGitInspector? Git { get; init; }

    public ILicenseGate License { get; init; } = new AppLicenseGate();

    /// <summary>
    /// The online licence re-check. Default: initialise licensing and re-validate if a check is due.
    /// Tests inject a no-op so no test drives the network.
    /// </summary>
    public Func<Task> Revalidate { get; init; } = () =>
    {
        AppLicense.Initialize();
        return AppLicense.RevalidateIfDueAsync();
    };
}

/// <summary>
/// Hidden prompt for a personal access token: Enter accepts, Escape cancels with an empty
/// result, Backspace deletes; redirected input is read as a plain line.
/// </summary>
public static class ConsoleSecretReader
{
    public static string? Read()
    {
        // Redirected input is read as one plain line with no prompt; at end of input the result is
        // null rather than empty.
        if (Console.IsInputRedirected) return Console.ReadLine();   // piped: non-interactive use
        Console.Error.Write("Azure DevOps personal access token (input is hidden): ");
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            // Escape discards everything typed, returning an empty string the same as pressing
            // Enter at once.
            if (key.Key == ConsoleKey.Escape) { sb.Clear(); break; }
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Control characters such as Tab are dropped; nothing is ever echoed, since ReadKey
            // intercepts each key.
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        // Ends the prompt line on stderr so following output starts on a fresh line.
        Console.Error.WriteLine();
        return sb.ToString();
    }
}

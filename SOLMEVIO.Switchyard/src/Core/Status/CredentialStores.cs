using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>
/// Several stores asked in order: the first that holds a token supplies it, and the first writable one
/// receives a new token.
/// </summary>
public class ChainedCredentialStore : ICredentialStore
{
    public ChainedCredentialStore(params ICredentialStore[] stores) => Stores = stores;

    /// <summary>The AZDO_PAT environment variable (read-only, used first), then the Windows Credential Manager.</summary>
    public static ChainedCredentialStore Default()
        => new(new EnvironmentCredentialStore(), new WindowsCredentialStore(AppInfo.CredentialTarget));

    public IReadOnlyList<ICredentialStore> Stores { get; }

    public string Description => string.Join(", then ", Stores.Select(s => s.Description));

    public bool CanWrite => Stores.Any(s => s.CanWrite);

    /// <summary>The first store holding a token, with that token; both null when none does.</summary>
    public (Secret? secret, ICredentialStore? source) Resolve()
    {
        foreach (var s in Stores)
            if (s.Get() is { } secret) return (secret, s);
        return (null, null);
    }

    public Secret? Get() => Resolve().secret;

    public void Set(Secret secret)
    {
        var writable = Stores.FirstOrDefault(s => s.CanWrite)
            ?? throw new NotSupportedException("No writable credential store on this platform. Set the "
                + AppInfo.PatEnvironmentVariable + " environment variable instead.");
        writable.Set(secret);
    }

    /// <summary>Clears the first writable store; false when it held nothing or there is none.</summary>
    public bool Clear() => Stores.FirstOrDefault(s => s.CanWrite)?.Clear() ?? false;
}

/// <summary>The token in the AZDO_PAT environment variable. Read-only: the environment belongs to the user.</summary>
public sealed class EnvironmentCredentialStore : ICredentialStore
{
    public string Description => AppInfo.PatEnvironmentVariable + " environment variable";

    public bool CanWrite => false;

    /// <summary>Null when the variable is unset or only whitespace.</summary>
    public Secret? Get()
    {
        var value = Environment.GetEnvironmentVariable(AppInfo.PatEnvironmentVariable);
        return string.IsNullOrWhiteSpace(value) ? null : new Secret(value);
    }

    public void Set(Secret secret)
        => throw new NotSupportedException("The " + AppInfo.PatEnvironmentVariable + " environment variable is read-only here.");

    public bool Clear() => false;
}

/// <summary>
/// A generic entry of the Windows Credential Manager, for the current Windows user, through advapi32. Elsewhere
/// it holds nothing and cannot be written.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    private readonly string _target;

    public WindowsCredentialStore(string target) => _target = target;

    public string Description => $"Windows Credential Manager entry \"{_target}\"";

    public bool CanWrite => OperatingSystem.IsWindows();

    /// <exception cref="Win32Exception">The Credential Manager failed for another reason than a missing entry.</exception>
    public Secret? Get()
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (!CredRead(_target, CredTypeGeneric, 0, out var ptr))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var cred = Marshal.PtrToStructure<Credential>(ptr);
            if (cred.CredentialBlob == IntPtr.Zero || cred.CredentialBlobSize == 0) return null;
            return new Secret(Marshal.PtrToStringUni(cred.CredentialBlob, cred.CredentialBlobSize / 2));
        }
        finally { CredFree(ptr); }
    }

    /// <exception cref="PlatformNotSupportedException">Not on Windows.</exception>
    /// <exception cref="Win32Exception">The Credential Manager refused the entry.</exception>
    public void Set(Secret secret)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("The Windows Credential Manager exists on Windows only.");
        // UTF-16, as the Credential Manager shows and other tools read generic passwords.
        var bytes = Encoding.Unicode.GetBytes(secret.Value);
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = _target,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
            };
            if (!CredWrite(ref cred, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>True when an entry was removed, false when there was none (or not on Windows).</summary>
    public bool Clear()
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (CredDelete(_target, CredTypeGeneric, 0)) return true;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorNotFound) return false;
        throw new Win32Exception(error);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern void CredFree(IntPtr buffer);
}

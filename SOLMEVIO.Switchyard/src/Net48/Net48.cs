// net48 only: the few newer BCL members the core calls that neither .NET Framework 4.8 nor
// Polyfill provides. The call sites stay as they are.
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;

namespace SOLMEVIO.Switchyard
{
    internal static class Net48
    {
        private static bool IsSeparator(char c) => c == '/' || c == '\\';

        extension(Path)
        {
            /// <summary>A rooted path that does not depend on the current drive or folder.</summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                if (path.Length >= 2 && IsSeparator(path[0])) return IsSeparator(path[1]) || path[1] == '?';
                return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
            }
        }

        extension(MailAddress)
        {
            public static bool TryCreate(string? address, [NotNullWhen(true)] out MailAddress? result)
            {
                result = null;
                if (string.IsNullOrEmpty(address)) return false;
                try { result = new MailAddress(address); return true; }
                catch (FormatException) { return false; }
            }
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>net48 has no public IReadOnlySet; this view over a HashSet gives the one member the core reads.</summary>
    public readonly struct IReadOnlySet<T>(HashSet<T> set)
    {
        public bool Contains(T item) => set.Contains(item);

        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}

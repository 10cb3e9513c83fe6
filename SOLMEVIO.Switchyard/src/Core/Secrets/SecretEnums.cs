/*
 * Secret findings: hard-coded or read from a file, with medium or high severity.
 */
namespace SOLMEVIO.Switchyard.Core.Secrets;

public enum SecretKind
{
    HardCoded,
    FromFile,
}

public enum SecretSeverity
{
    Medium,
    High,
}

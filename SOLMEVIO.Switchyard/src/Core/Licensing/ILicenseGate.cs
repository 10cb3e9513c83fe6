/*
 * Exposes the licence tier and status text, and checks a project count against it.
 */
namespace SOLMEVIO.Switchyard.Core.Licensing;

public interface ILicenseGate
{
    LicenseTier Tier { get; }
    string StatusText { get; }
    LicenseDecision Check(int projectCount);
}

public enum LicenseTier
{
    Free,
    Trial,
    Licensed,
}

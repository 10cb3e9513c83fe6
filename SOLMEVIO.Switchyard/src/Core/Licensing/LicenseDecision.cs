namespace SOLMEVIO.Switchyard.Core.Licensing;

/// <summary>Whether a workload may proceed, and why not when it may not.</summary>
public sealed record LicenseDecision(bool Allowed, string Message);

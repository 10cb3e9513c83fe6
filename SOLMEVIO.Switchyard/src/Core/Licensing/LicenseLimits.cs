namespace SOLMEVIO.Switchyard.Core.Licensing;

/// <summary>
/// Tier limits: the single free-tier project ceiling, which license activation removes. License
/// state lives in the SOLMEVIO Licensing client package; this class holds the ceiling and the decision.
/// </summary>
public static class LicenseLimits
{
    /// <summary>Free editions cap the visible workspace at ten projects.</summary>
    public const int FreeProjectLimit = 10;

    /// <summary>
    /// Whether the trial shares the free-tier project ceiling.
    /// </summary>
    public static bool TrialIsCapped { get; } = true;

    /// <summary>The project ceiling for a tier, or null when read-only work is uncapped.</summary>
    public static int? CapFor(LicenseTier tier) => tier switch
    {
        LicenseTier.Licensed => null,
        LicenseTier.Trial when !TrialIsCapped => null,
        _ => FreeProjectLimit,
    };

    /// <summary>
    /// First match decides: over the limit the workload is refused with a message naming the
    /// Activate next step; otherwise the status text goes through.
    /// </summary>
    public static LicenseDecision Evaluate(LicenseTier tier, int projectCount, string statusText)
    {
        // A null cap means the tier has no ceiling, so the pattern below skips the check.
        var cap = CapFor(tier);
        // Strictly greater: exactly ten projects still pass under the free ceiling of ten.
        if (cap is { } limit && projectCount > limit)
        {
            return new LicenseDecision(false,
                $"This workspace has {projectCount} projects. The free edition of Switchyard shows up to {limit}. " +
                $"A license removes the limit: activate one on the License tab or with `switchyard-cli license activate <key> <email>`. " +
                $"To stay in the free edition, narrow the workspace with root folders or excluded patterns.");
        }

        // Within the cap, the caller's status text is passed through unchanged as the message.
        return new LicenseDecision(true, statusText);
    }
}

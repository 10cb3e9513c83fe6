using SOLMEVIO.Switchyard.Core.Licensing;

namespace SOLMEVIO.Switchyard.Licensing;

/// <summary>
/// ILicenseGate backed by the Tools signed-license gate (AppLicense). Loads the license state
/// on first use: both Tier and StatusText call Load() themselves.
/// </summary>
public sealed class AppLicenseGate : ILicenseGate
{
    private bool _loaded;

    private void Load()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before Initialize, so a failing load is not retried on later calls.
        _loaded = true;
        AppLicense.Initialize();
    }

    public LicenseTier Tier
    {
        get
        {
            Load();
            return AppLicense.Tier;
        }
    }

    public string StatusText
    {
        get
        {
            Load();
            return AppLicense.StatusText();
        }
    }

    public LicenseDecision Check(int projectCount)
    {
        // Tier and StatusText are read separately, so a change in between can pair a tier with
        // text from another state.
        return LicenseLimits.Evaluate(Tier, projectCount, StatusText);
    }
}

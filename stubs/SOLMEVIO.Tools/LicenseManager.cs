// Stand-in for the maker's licensing client (SOLMEVIO.Tools), which can't be had here.
// It stands for a licence server that always refuses: no licence, no trial, and every
// activation, trial start and file import is refused with a plain message.
using System.Threading.Tasks;

namespace SOLMEVIO.Tools
{
    public enum LicenseStatus { NoLicense, Verified, TrialActive, Expired }

    public class LicenseManagerConfig
    {
        public string AppName { get; set; }
        public string ApiBaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string LicenseFilePath { get; set; }
    }

    public class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    public static class LicenseManager
    {
        private const string Refused = "The licensing service of this build refuses every request: no licence or trial can be granted.";

        public static bool IsLicensed => false;
        public static bool IsTrialActive => false;
        public static LicenseStatus Status => LicenseStatus.NoLicense;
        public static int? TrialDaysRemaining => null;

        public static Task InitializeAsync(LicenseManagerConfig config) => Task.CompletedTask;
        public static Task RevalidateAsync() => Task.CompletedTask;

        public static Task<LicenseActivationResult> ActivateAsync(string licenseKey, string email) => Refuse();
        public static Task<LicenseActivationResult> StartOrCheckTrialAsync(string email) => Refuse();
        public static Task<LicenseActivationResult> ImportLicenseFileAsync(string path) => Refuse();

        private static Task<LicenseActivationResult> Refuse()
            => Task.FromResult(new LicenseActivationResult { Success = false, Error = Refused });
    }
}

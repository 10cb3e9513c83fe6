using System.Net.Mail;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using SOLMEVIO.Tools;
using SOLMEVIO.Switchyard.Core.Licensing;

namespace SOLMEVIO.Switchyard.Licensing;

/// <summary>
/// Switchyard's license layer over the Tools LicenseManager. It holds the signing-key pin, the
/// token-file import, the install-id identity, the trial-or-license state and the Details
/// panel's data.
///
///   - The signing-key pin DEFAULTS CLOSED: with an empty pin inventory nothing verifies
///     unless RequirePinnedKeys is turned off.
///   - Every public accessor blocks while an unverified trust-state change is in flight
///     (activation, trial start, file import), and while the pin rejects the file on disk.
/// </summary>
public static class AppLicense
{
    public const string ProductKey = "Switchyard";
    public const string PurchaseUrl = "https://www.license-vendor.example/products_services";

    /// <summary>Environment-variable name for this product's license-server URL.</summary>
    public static string LicenseUrlEnvironmentVariable { get; } = EnvName("LICENSE_URL");

    /// <summary>The primary licensing endpoint.</summary>
    private const string PrimaryUrl = "https://licenseapi.primary.example";
    /// <summary>The fallback activation endpoint, tried when the primary cannot be reached.</summary>
    private const string FallbackUrl = "https://licenseapi.fallback.example";

    // Whether the machine's license file carries a signing key we do not recognize; the public
    // accessors overlay any "licensed" answer to not-licensed while this holds.
    private static bool _pinRejected;

    // The number of calls currently holding the shared manager in an unverified state. Every
    // public accessor blocks while it is above zero. It is counted with Interlocked because
    // Gate cannot be held across the calls' awaits.
    private static int _unverifiedCalls;

    // The ceiling for retrying a "license not yet valid" response before falling through to
    // the plain-English clock message.
    private const int ClockRetries = 8;

    // ---- paths & config -----------------------------------------------------

    /// <summary>Redirects the license file away from the shared ProgramData path.</summary>
    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>Points activation at another server instead of the shipped one.</summary>
    public static string? BaseUrlOverride { get; set; }

    /// <summary> Environment-variable name for this product's license-server URL. </summary>
    private static string EnvName(string suffix) => ProductKey.ToUpperInvariant() + "_" + suffix;

    /// <summary>
    /// An override that is null, empty or whitespace is ignored and the shared ProgramData path
    /// under the product folder is used.
    /// </summary>
    public static string LicenseFilePath => !string.IsNullOrWhiteSpace(LicenseFilePathOverride)
        ? LicenseFilePathOverride
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProductKey, "License", "license.dat");
    /// <summary>
    /// The stamp sits beside the license file, so a path override moves it too.
    /// </summary>
    private static string StampPath =>
        Path.Combine(Path.GetDirectoryName(LicenseFilePath)!, "revalidated.txt");

    // ---- the trust pin --------------------------------------------------------

    /// <summary>
    /// The shipped key inventory (kid -> spki PEM). Empty means nothing verifies while
    /// <see cref="RequirePinnedKeys"/> holds.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = ShippedKeys.Create();

    /// <summary>Reject every token when the pin inventory is empty.</summary>
    public static bool RequirePinnedKeys { get; set; } = RequirePinnedKeysDefault;

    /// <summary>DEFAULTS CLOSED.</summary>
    public static bool RequirePinnedKeysDefault => true;

    // ---- state ----------------------------------------------------------------

    private static readonly object Gate = new();

    /// <summary>
    /// True when the shared manager reports a license, no trust-state change is in flight and
    /// the license file's signing key is recognized.
    /// </summary>
    public static bool IsLicensed
    {
        get
        {
            lock (Gate)
            {
                // The pin is checked first so a rejected or in-flight state reports not licensed
                // even when the manager says licensed.
                return !PinBlocked && LicenseManager.IsLicensed;
            }
        }
    }

    /// <summary>True during the trial window while nothing is licensed.</summary>
    public static bool IsTrialActive
    {
        get
        {
            lock (Gate)
            {
                // A trial only counts while no license is present, so a licensed machine never
                // reports an active trial.
                return !PinBlocked && !LicenseManager.IsLicensed && LicenseManager.IsTrialActive;
            }
        }
    }

    /// <summary>
    /// The manager's status, or no license while a trust-state change is in flight or the pin
    /// rejects the file.
    /// </summary>
    public static LicenseStatus Status
    {
        get
        {
            lock (Gate)
            {
                return PinBlocked ? LicenseStatus.NoLicense : LicenseManager.Status;
            }
        }
    }

    // The accessors ENFORCE the pin, so no product can pass it by checking IsLicensed alone.
    private static bool PinBlocked => _pinRejected || Volatile.Read(ref _unverifiedCalls) > 0;

    // The launch gate: a trial counts here.
    public static bool IsAllowedToRun
    {
        get
        {
            lock (Gate)
            {
                return !PinBlocked && (LicenseManager.IsLicensed || LicenseManager.IsTrialActive);
            }
        }
    }

    /// <summary>Maps onto SOLMEVIO.Switchyard.Core.Licensing for the gate and tests.</summary>
    public static LicenseTier Tier
    {
        get
        {
            lock (Gate)
            {
                // Gate is reentrant for the same thread, so the nested IsLicensed and
                // IsTrialActive locks do not deadlock, and the tier comes from one consistent
                // view.
                return IsLicensed ? LicenseTier.Licensed
                    : IsTrialActive ? LicenseTier.Trial
                    : LicenseTier.Free;
            }
        }
    }

    /// <summary>Load the license state and evaluate the signing-key pin.</summary>
    public static void Initialize()
    {
        lock (Gate)
        {
            LoadFromDisk();
            // The pin is evaluated after the load because it reads the file and status the load
            // just refreshed.
            _pinRejected = EvaluatePin(false);
        }
    }

    /// <summary>Load or refresh the license from disk. Never throws.</summary>
    private static void LoadFromDisk()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // Blocking on the async load keeps Initialize synchronous for callers that hold Gate,
            // since a lock cannot span an await.
            LicenseManager.InitializeAsync(BuildConfig()).GetAwaiter().GetResult();
        }
        catch
        {
            // Never let license plumbing take the app down - a missing/corrupt file is just
            // "no license".
        }
    }

    // ---- revalidation (explicit, separate from Status) -----------------------

    /// <summary>
    /// Short-lived stamp so the heavier revalidation runs at most once per
    /// <see cref="RevalidateInterval"/>.
    /// </summary>
    public static readonly TimeSpan RevalidateInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// Revalidate against the server when stale. No-op unless a license or trial is present.
    /// Returns true when it ran.
    /// </summary>
    public static async Task<bool> RevalidateIfDueAsync()
    {
        // These read the manager directly, not through the pin-aware accessors, so a pin-rejected
        // license still revalidates.
        if (!LicenseManager.IsLicensed && !LicenseManager.IsTrialActive)
        {
            return false;
        }

        if (!RevalidateDue())
        {
            return false;
        }

        // The stamp is written before the server call, so a stalled or failing revalidation still
        // waits a full interval before the next try.
        WriteStamp();

        try
        {
            // Must never freeze the app if the server stalls.
            await LicenseManager.RevalidateAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch
        {
            // Offline / server gate / timeout - keep the existing activated state.
        }

        // Reloading afterwards picks up whatever the revalidation wrote and re-evaluates the pin.
        Initialize();
        return true;
    }

    private static bool RevalidateDue()
    {
        try
        {
            if (File.Exists(StampPath)
                && long.TryParse(File.ReadAllText(StampPath).Trim(), out var ticks))
            {
                var last = new DateTime(ticks, DateTimeKind.Utc);
                // A stamp in the future, for example after the clock was set back, is treated as
                // due rather than trusted. With a stamp 11 hours old it is not due; at 12 hours it
                // is.
                if (last <= DateTime.UtcNow && DateTime.UtcNow - last < RevalidateInterval)
                {
                    return false;
                }
            }
        }
        catch
        {
            // Unreadable stamp -> treat as due.
        }

        return true;
    }

    private static void WriteStamp()
    {
        try
        {
            File.WriteAllText(StampPath, DateTime.UtcNow.Ticks.ToString());
        }
        catch
        {
            // Stamp is advisory; a write failure just means we may revalidate a bit sooner
            // next launch.
        }
    }

    // ---- signing-key pin --------------------------------------------------------

    /// <summary>
    /// True when the license file's signing key is not one this build was compiled to
    /// recognize.
    /// </summary>
    private static bool EvaluatePin(bool afterCall)
    {
        // POST-call passes evaluate unconditionally.
        if (!afterCall && LicenseManager.Status == LicenseStatus.NoLicense)
        {
            // With no license there is nothing to pin, so an initial load of an empty install is
            // not marked rejected. After an activation or import the check always runs.
            return false;
        }

        if (PinnedKeys.Count == 0)
        {
            // An empty inventory rejects everything unless RequirePinnedKeys has been turned off.
            return RequirePinnedKeys;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            // A missing kid or publicKeyPem member throws and lands in the catch, so the file is
            // treated as rejected.
            var kid = doc.RootElement.GetProperty("kid").GetString() ?? "";
            var pem = doc.RootElement.GetProperty("publicKeyPem").GetString() ?? "";
            // A missing entry counts as unrecognized.
            return !PinnedKeys.TryGetValue(kid, out var pinned) || !SameKey(pinned, pem);
        }
        catch
        {
            // Any read or parse failure counts as unrecognized, keeping the pin closed.
            return true;
        }
    }

    // Reloads the license and re-evaluates the pin under Gate.
    private static bool RefreshPinState()
    {
        lock (Gate)
        {
            LoadFromDisk();
            // The assignment publishes the new pin state and also returns it to the caller.
            return _pinRejected = EvaluatePin(true);
        }
    }

    /// <summary>The file's "token" member, or null if unreadable/absent.</summary>
    private static string? TokenOf(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var token = doc.RootElement.GetProperty("token").GetString();
            return string.IsNullOrEmpty(token) ? null : token;
        }
        catch
        {
            return null;
        }
    }

    private static void BeginUnverified() => Interlocked.Increment(ref _unverifiedCalls);

    private static void EndUnverified()
    {
        lock (Gate)
        {
            // Decrementing under Gate means no accessor can read the counter between its drop and
            // a state it was guarding.
            Interlocked.Decrement(ref _unverifiedCalls);
        }
    }

    /// <summary>
    /// Compares the keys with every whitespace character removed, so a hand-copied key that
    /// differs only in line breaks or spacing still matches.
    /// </summary>
    private static bool SameKey(string a, string b)
        => Strip(a) == Strip(b);

    private static string Strip(string pem)
        => new string(pem.Where(c => !char.IsWhiteSpace(c)).ToArray());

    // ---- activation / trial -------------------------------------------------

    /// <summary>Activate a full key (+ optional pending email), failing over to the backup URL.</summary>
    public static async Task<(bool ok, string error)> ActivateAsync(
        string licenseKey,
        string email,
        Action<string>? progress = null)
        => await WithFallbackAsync(() => LicenseManager.ActivateAsync(licenseKey, email), progress);

    /// <summary>
    /// Commit a license FILE delivered out of band, for machines that cannot reach the
    /// licensing server. The committed file is held to the signing-key pin afterwards.
    /// </summary>
    public static async Task<(bool ok, string error)> ImportLicenseFileAsync(string path)
    {
        // prePin is what the file held BEFORE this commit, so a pin rejection can restore it.
        string? prePin = null;
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                prePin = File.ReadAllText(LicenseFilePath);
            }
        }
        catch
        {
            // Unreadable now; a rejected commit cannot restore what it could not read.
        }

        // The imported file's token, compared with the license file after the commit to detect
        // a concurrent change.
        var importToken = TokenOf(path);

        // From here until EndUnverified every public accessor reports not licensed, so nothing
        // sees the imported file before the pin has judged it.
        BeginUnverified();
        try
        {
            Initialize();

            var import = await LicenseManager.ImportLicenseFileAsync(path);
            if (!import.Success)
            {
                return (false, CleanError(import.Error));
            }

            // The pin is judged on the committed file because the manager writes the import to
            // LicenseFilePath itself.
            if (RefreshPinState())
            {
                // Put back what the file held before this commit.
                try
                {
                    if (prePin is not null)
                    {
                        File.WriteAllText(LicenseFilePath, prePin);
                    }
                    else
                    {
                        // With no earlier file to restore, the rejected file is deleted rather
                        // than left on disk.
                        File.Delete(LicenseFilePath);
                    }
                }
                catch
                {
                    // Best effort.
                }

                // Reloading after the restore brings the manager's in-memory state back in line
                // with the file.
                Initialize();
                return (false, "The license file could not be verified (unrecognized signing key). Please contact support.");
            }

            if (importToken is not null)
            {
                var current = TokenOf(LicenseFilePath);
                // A different token on disk means another call replaced the file after this
                // import, so success is not reported for a license that is no longer there.
                if (current is not null && current != importToken)
                {
                    return (false, "The license file could not be imported because the license was changed at the same time. Please try again.");
                }
            }

            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            EndUnverified();
        }
    }

    /// <summary>Register the email and start/refresh the trial.</summary>
    public static async Task<(bool ok, string error)> StartTrialAsync(
        string email,
        Action<string>? progress = null)
    {
        // Guarantee an install id even when no license file exists, so a trial can be
        // requested on a fresh install.
        EnsureInstallId();
        // The email is trimmed before it is sent; IsValidEmail is not applied here.
        return await WithFallbackAsync(
            () => LicenseManager.StartOrCheckTrialAsync(email.Trim()),
            progress);
    }

    /// <summary>Client-side sanity check before activation (reject obvious typos).</summary>
    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var e = email.Trim();

        // MailAddress.TryCreate accepts length beyond 254, so check it first.
        if (e.Length > 254)
        {
            return false;
        }

        // Requiring the parsed address to equal the input rejects display-name forms such as a
        // name followed by an address in angle brackets. The host must contain a dot that is not
        // leading or trailing.
        return MailAddress.TryCreate(e, out var parsed)
            && parsed.Address == e
            && parsed.Host.Contains('.')
            && !parsed.Host.StartsWith('.')
            && !parsed.Host.EndsWith('.');
    }

    // ---- install identity -------------------------------------------

    /// <summary>
    /// Create a minimal file carrying only the install identity if no license exists yet, so
    /// a trial register/check has an install to bind. Never overwrites an existing token.
    /// </summary>
    private static void EnsureInstallId()
    {
        try
        {
            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    using var existing = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
                    // A token that is present but empty still counts as not activated, so the
                    // identity file is rewritten.
                    if (existing.RootElement.TryGetProperty("token", out var tok)
                        && !string.IsNullOrEmpty(tok.GetString()))
                    {
                        return; // already activated
                    }
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                    // Unreadable/partial -> (re)write the minimal identity file below.
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // The empty token, kid and key mark this file as identity only; TokenOf and the pin
            // treat it as carrying no license.
            File.WriteAllText(LicenseFilePath, JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["appName"] = ProductKey,
                ["installId"] = MachineInstallId(),
                ["licenseType"] = "Trial",
                ["token"] = "",
                ["kid"] = "",
                ["publicKeyPem"] = "",
                ["cachedAt"] = DateTimeOffset.UtcNow,
            }));
        }
        catch
        {
            // Best effort; StartTrialAsync will surface any real failure.
        }
    }

    /// <summary>
    /// Stable install identity from the machine's Windows MachineGuid, hashed and lower-cased.
    /// Falls back to a random id only if the registry is unreadable.
    /// </summary>
    public static string MachineInstallId()
    {
        string? guid = null;
        try
        {
            guid = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
                ?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // fall through to random
        }

        if (string.IsNullOrWhiteSpace(guid))
        {
            // A random id changes on every call, so without a readable MachineGuid the install id
            // is not stable across runs.
            return Guid.NewGuid().ToString("N");
        }

        var raw = guid.Trim().ToLowerInvariant();
        // The product prefix keeps this id from matching hashes of the same MachineGuid made for
        // other uses.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("Switchyard|" + raw));
        // Only the first 16 bytes of the hash are kept, giving a 32-character lower-case hex id.
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    // ---- expiry (from the signed token) --------------------------------------

    /// <summary>
    /// When the licensed token expires (UTC), or null when there is no readable expiry.
    /// Decoded straight from the token payload - no server round-trip.
    /// </summary>
    public static DateTimeOffset? ExpiresUtc()
    {
        try
        {
            if (!File.Exists(LicenseFilePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            // The token is split on dots and its second part, the payload, is decoded; a token
            // with no dot throws and returns null.
            var token = doc.RootElement.GetProperty("token").GetString()?.Split('.')[1];
            if (token == null)
            {
                return null;
            }

            var b64 = token.Replace('-', '+').Replace('_', '/');
            // Padding restores the base64 length to a multiple of four; for example a 22-character
            // segment gets two '=' to make 24.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var payload = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            return DateTimeOffset.FromUnixTimeSeconds(
                payload.RootElement.GetProperty("expUtc").GetInt64());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Details-panel record for the signed-in user. Null when no parseable license exists.</summary>
    public static LicenseDetails? Details()
    {
        try
        {
            if (!File.Exists(LicenseFilePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            var tok = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
            var parts = tok?.Split('.');
            // Only a three-part token is accepted here, unlike ExpiresUtc, which needs just a
            // second part.
            if (parts is null || parts.Length != 3)
            {
                return null;
            }

            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var pdoc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));

            // A string member, or null when absent or not a string.
            static string? Optional(JsonElement root, string name)
                => root.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.String
                    ? e.GetString()
                    : null;

            // A Unix-seconds member, or null when absent, not a number or out of range.
            static DateTimeOffset? Unix(JsonElement root, string name)
            {
                try
                {
                    return root.TryGetProperty(name, out var e)
                           && e.ValueKind is JsonValueKind.Number
                           && e.TryGetInt64(out var s)
                        ? DateTimeOffset.FromUnixTimeSeconds(s)
                        : null;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }

            var licenseType = pdoc.RootElement.TryGetProperty("features", out var f)
                && f.ValueKind is JsonValueKind.Object
                && f.TryGetProperty("type", out var ty)
                && ty.ValueKind is JsonValueKind.String
                    ? ty.GetString()
                    : null;

            return new LicenseDetails(
                Application: Optional(pdoc.RootElement, "appName") ?? ProductKey,
                LicensedTo: Optional(pdoc.RootElement, "customerEmail"),
                Customer: Optional(pdoc.RootElement, "customer"),
                Type: licenseType,
                Issued: Unix(pdoc.RootElement, "issuedUtc"),
                Expires: Unix(pdoc.RootElement, "expUtc"),
                Computer: Environment.MachineName,
                AppVersion: typeof(AppLicense).Assembly.GetName().Version?.ToString(3) ?? "",
                Status: StatusText());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whole days until the licensed token expires; null when not licensed or no expiry.</summary>
    public static int? FullLicenseDaysRemaining()
    {
        if (LicenseManager.IsLicensed && ExpiresUtc() is { } exp)
        {
            var days = (exp - DateTimeOffset.UtcNow).TotalDays;
            // Partial days round up and past expiry clamps to zero; for example 2.1 days left
            // shows as 3 and an expired license as 0.
            return Math.Max(0, (int)Math.Ceiling(days));
        }

        return null;
    }

    /// <summary>Human-readable line for the UI / log.</summary>
    public static string StatusText()
    {
        var limits = "Free edition: up to 10 projects. A license removes the limit.";

        // ONE consistent snapshot - separate reads could straddle a concurrent change.
        LicenseStatus status;
        bool rejected, checking;
        // The manager status, pin result and in-flight count are read under one lock so the
        // message cannot mix states from before and after a change.
        lock (Gate)
        {
            status = LicenseManager.Status;
            rejected = _pinRejected;
            checking = Volatile.Read(ref _unverifiedCalls) > 0;
        }

        // An in-flight verification must not display a stale result.
        if (checking)
        {
            return "Checking the license... " + limits;
        }

        // The PIN overlays whatever Status says.
        if (rejected)
        {
            return "Not licensed - the license file's signing key is not recognized. " + limits;
        }

        switch (status)
        {
            // Expiry and days left are read from the file outside the lock, so they can disagree
            // with the snapshot if the file changes meanwhile.
            case LicenseStatus.Verified when ExpiresUtc() is { } exp:
                return $"Licensed - expires {exp.ToLocalTime():d} "
                    + $"({FullLicenseDaysRemaining()} days left)";

            case LicenseStatus.Verified:
                return "Licensed";

            case LicenseStatus.TrialActive:
                // A missing day count is shown as 0 days.
                var days = LicenseManager.TrialDaysRemaining ?? 0;
                // A capped trial runs into the project limit, so say so.
                var capped = LicenseLimits.TrialIsCapped
                    ? " Same limit as the free edition: 10 projects."
                    : "";
                return $"Trial - {days} day{(days == 1 ? "" : "s")} remaining.{capped}";

            case LicenseStatus.Expired:
                return "Trial expired. " + limits;

            default:
                // Read the signed expUtc so an expired full license is reported as such.
                if (ExpiresUtc() is { } expiredAt && expiredAt < DateTimeOffset.UtcNow)
                {
                    return $"License expired {expiredAt.ToLocalTime():d} - renew to lift the limit. " + limits;
                }

                return limits;
        }
    }

    /// <summary>
    /// Non-blocking heads-up when time is running out, or null if things are fine. Used to
    /// show a small countdown so the user is never surprised by an expiry.
    /// </summary>
    public static string? ExpiryWarning()
    {
        // These read the manager directly and ignore the pin and in-flight state, unlike the
        // public accessors.
        if (LicenseManager.IsTrialActive && LicenseManager.TrialDaysRemaining is { } trial && trial <= 3)
        {
            return $"Your trial ends in {trial} day{(trial == 1 ? "" : "s")}.";
        }

        if (FullLicenseDaysRemaining() is { } full && full <= 30)
        {
            return $"Your license expires in {full} day{(full == 1 ? "" : "s")}.";
        }

        return null;
    }

    private static LicenseManagerConfig BuildConfig() => new()
    {
        AppName = ProductKey,
        ApiBaseUrl = BaseUrl(),
        ApiKey = string.Empty,
        LicenseFilePath = LicenseFilePath,
    };

    private static string BaseUrl() =>
        !string.IsNullOrWhiteSpace(BaseUrlOverride) ? BaseUrlOverride : _baseUrl;

    // The server currently in use; switched to FallbackUrl while the primary is unreachable.
    private static string _baseUrl = PrimaryUrl;
    /// <summary>The delay waited out between clock-confirmation retries.</summary>
    public static TimeSpan ClockRetryDelay { get; set; } = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// The shared activation path: fails over to <see cref="FallbackUrl"/> when the primary
    /// cannot be reached, retries while the server reports the license as not yet valid, and
    /// holds the result to the signing-key pin.
    /// </summary>
    private static async Task<(bool ok, string error)> WithFallbackAsync(
        Func<Task<LicenseActivationResult>> call,
        Action<string>? progress)
    {
        BeginUnverified();
        try
        {
            Initialize();
            var result = await call();

            if (!result.Success && IsUnreachable(result.Error)
                && _baseUrl == PrimaryUrl && string.IsNullOrWhiteSpace(BaseUrlOverride))
            {
                // The switch to the backup stays for later calls in this process while it answers;
                // it is skipped when a base-URL override is set.
                _baseUrl = FallbackUrl;
                // Initialize rebuilds the manager config so the retry goes to the new base URL.
                Initialize();
                result = await call();

                // When neither host answers, go back to the primary for the next attempt.
                if (!result.Success && IsUnreachable(result.Error))
                {
                    _baseUrl = PrimaryUrl;
                }
            }

            // A just-issued license can be refused because this computer's clock is behind
            // the server's; retry a bounded number of times before reporting it.
            var attempts = 0;
            // At most ClockRetries extra calls are made; with the default 1.5 second delay that
            // waits about 12 seconds.
            while (!result.Success && IsNotYetValid(result.Error) && attempts < ClockRetries)
            {
                progress?.Invoke("Waiting for this computer's clock to catch up with the licensing server...");
                await Task.Delay(ClockRetryDelay);
                result = await call();
                attempts++;
            }

            if (!result.Success && IsNotYetValid(result.Error))
            {
                return (false, "This computer's clock is behind the licensing server's, so the new license isn't valid yet. "
                    + "Turn on automatic time in Windows (Settings > Time & language > Date & time), then "
                    + "try again.");
            }

            if (!result.Success)
            {
                return (false, CleanError(result.Error));
            }

            // A successful commit of a key this build does not recognize is not usable.
            return RefreshPinState()
                ? (false, "The license could not be verified (unrecognized signing key). Please contact support.")
                : (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            EndUnverified();
        }
    }

    private static bool IsNotYetValid(string? error) =>
        error is not null && error.Contains("not yet valid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only an error starting with this exact text triggers the failover, so a changed message from
    /// the manager would stop it.
    /// </summary>
    private static bool IsUnreachable(string? error) =>
        error is not null && error.StartsWith("Unable to reach the licensing server", StringComparison.Ordinal);

    private static string CleanError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "Activation failed.";
        }

        try
        {
            using var doc = JsonDocument.Parse(error);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The first string member among the known error fields.
                foreach (var field in new[] { "error", "message", "title", "detail" })
                {
                    // The fields are tried in this order, so an "error" string wins over
                    // "message", "title" and "detail".
                    if (doc.RootElement.TryGetProperty(field, out var e)
                        && e.ValueKind == JsonValueKind.String)
                    {
                        return e.GetString()!;
                    }
                }
            }

            if (doc.RootElement.ValueKind == JsonValueKind.String)
            {
                return doc.RootElement.GetString()!;
            }
        }
        catch (JsonException)
        {
            // not JSON
        }

        // Plain-text errors, and JSON objects with none of the known string fields, come back
        // trimmed of whitespace and surrounding quotes.
        return error.Trim().Trim('"');
    }
}

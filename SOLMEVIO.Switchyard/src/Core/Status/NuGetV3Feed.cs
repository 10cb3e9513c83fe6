using System.Text.Json;

namespace SOLMEVIO.Switchyard.Core.Status;

/// <summary>A feed that failed: unreachable, refused the token, or answered with something that is not a v3 feed.</summary>
public sealed class PackageFeedException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// A NuGet v3 feed, read through its service index and the PackageBaseAddress (flat container) resource, with
/// the token sent as HTTP Basic auth.
/// </summary>
public sealed class NuGetV3Feed : IPackageFeed
{
    private const string PackageBaseAddressType = "PackageBaseAddress/3.0.0";

    private readonly HttpClient _http;
    private readonly Uri _serviceIndex;
    private readonly Secret _token;
    private Uri? _packageBase;

    public NuGetV3Feed(HttpClient http, Uri serviceIndex, Secret token)
    {
        _http = http;
        _serviceIndex = serviceIndex;
        _token = token;
    }

    /// <summary>Reads the service index and finds the PackageBaseAddress resource.</summary>
    /// <exception cref="PackageFeedException">The index could not be read or has no https PackageBaseAddress.</exception>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        using var index = (await HttpJson.GetAsync(_http, _serviceIndex, _token, false, Fail, ct))!;
        string? address = null;
        if (index.RootElement.ValueKind == JsonValueKind.Object
            && index.RootElement.TryGetProperty("resources", out var resources) && resources.ValueKind == JsonValueKind.Array)
            foreach (var r in resources.EnumerateArray())
                if (r.ValueKind == JsonValueKind.Object
                    && r.TryGetProperty("@type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == PackageBaseAddressType
                    && r.TryGetProperty("@id", out var id) && id.ValueKind == JsonValueKind.String)
                {
                    address = id.GetString();
                    break;
                }
        if (address == null)
            throw new PackageFeedException($"{_serviceIndex} is not a NuGet v3 service index with a {PackageBaseAddressType} resource");
        // The token goes to this address too, so it is held to the same rule as the index itself.
        if (!Uri.TryCreate(address.EndsWith("/") ? address : address + "/", UriKind.Absolute, out var packageBase)
            || packageBase.Scheme != Uri.UriSchemeHttps)
            throw new PackageFeedException($"the feed's package address '{address}' is not an https URL");
        _packageBase = packageBase;
    }

    /// <summary>The versions listed at <c>{base}/{lower-case id}/index.json</c>; empty when the feed does not know the id.</summary>
    /// <exception cref="PackageFeedException">The feed failed or answered with something else than a version list.</exception>
    public async Task<IReadOnlyList<string>> GetVersionsAsync(string packageId, CancellationToken ct = default)
    {
        if (_packageBase == null) throw new InvalidOperationException("Call ConnectAsync before GetVersionsAsync.");
        var url = new Uri(_packageBase, Uri.EscapeDataString(packageId.ToLowerInvariant()) + "/index.json");
        using var doc = await HttpJson.GetAsync(_http, url, _token, true, Fail, ct);
        if (doc == null) return [];
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("versions", out var versions) || versions.ValueKind != JsonValueKind.Array)
            throw new PackageFeedException($"{url} has no version list");
        return versions.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList();
    }

    private static Exception Fail(string message, Exception? inner) => new PackageFeedException(message, inner);
}

/*
 * Builds a new map on each call, matched on key id regardless of case, from a key id to a
 * PEM-encoded public key; it holds one entry.
 */
using System.Collections.Generic;

namespace SOLMEVIO.Switchyard.Licensing;

internal static class ShippedKeys
{
    public static Dictionary<string, string> Create()
    {
        var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

			d["516da447ba6eafd7"] =
			"-----BEGIN PUBLIC KEY-----\n" +
			"MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXxzadBcslusonO5MJP4n7Y7duUI88P+AZ6ZLDlzm\n" +
			"sBZtI9+hoMLup8Rgh8+65U97G8Qanpc8eZeDekZy1bZDlA==\n" +
			"-----END PUBLIC KEY-----\n";
        return d;
    }
}

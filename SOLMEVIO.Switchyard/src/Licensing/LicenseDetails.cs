/*
 * Carries a license's fields as plain values, with issue and expiry dates optional.
 */
using System;

namespace SOLMEVIO.Switchyard.Licensing;

public sealed record LicenseDetails(
    string Application,
    string LicensedTo,
    string Customer,
    string Type,
    DateTimeOffset? Issued,
    DateTimeOffset? Expires,
    string Computer,
    string AppVersion,
    string Status
);

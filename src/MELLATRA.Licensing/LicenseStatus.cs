/*
 * Carries a server reply for a license call, including whether the server was unreachable and
 * optionally the issued key.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MELLATRA.Licensing;

public record LicenseStatus(
    bool             Valid,
    string?          Message,
    string?          Plan,
    DateTime?        ExpiresAt,
    string?          OfflineToken,
    DateTime?        ServerTime,
    bool             IsOffline,
    string?          LicenseKey = null
);

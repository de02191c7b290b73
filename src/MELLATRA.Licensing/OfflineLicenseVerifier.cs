/*
 * Checks a signed license token without the server. It verifies the signature with an RSA public
 * key loaded once from PEM, then the issuer and the lifetime, and then that the token names this
 * machine and this license key. Every outcome, failures included, comes back as an
 * OfflineVerifyResult rather than as an exception.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace MELLATRA.Licensing;

public record OfflineVerifyResult(
    bool Valid,
    string Message,
    string? Plan,
    DateTime? ExpiresAt);

public class OfflineLicenseVerifier
{
    // Replace with your actual RSA public key (export from server)
    private const string PublicKeyPem = """
        -----BEGIN RSA PUBLIC KEY-----
        REPLACE_WITH_YOUR_PUBLIC_KEY
        -----END RSA PUBLIC KEY-----
        """;

    /// <summary>
    /// Built once when the class is first used; it is null when the PEM cannot be imported, which
    /// makes every Verify call fail at the first check.
    /// </summary>
    private static readonly RsaSecurityKey? _key = BuildKey();

    private static RsaSecurityKey? BuildKey()
    {
        try
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKeyPem.Trim());
            return new RsaSecurityKey(rsa);
        }
        catch { return null; }
    }

    public static OfflineVerifyResult Verify(
        string token,
        string expectedMachineId,
        string expectedLicenseKey)
    {
        if (_key == null)
            return new OfflineVerifyResult(false, "Public key not configured.", null, null);

        if (string.IsNullOrWhiteSpace(token))
            return new OfflineVerifyResult(false, "No offline token.", null, null);

        try
        {
            var handler = new JsonWebTokenHandler();
            // The audience must equal the machine id, and expiry and not-before times are allowed
            // five minutes of clock difference; the async validator is waited on synchronously.
            var result = handler.ValidateTokenAsync(token, new TokenValidationParameters
            {
                ValidIssuer = "MELLATRA-License",
                ValidAudience = expectedMachineId,
                IssuerSigningKey = _key,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(5)
            }).GetAwaiter().GetResult();

            if (!result.IsValid)
                return new OfflineVerifyResult(false,
                    result.Exception?.Message ?? "Invalid token.", null, null);

            var jwt = result.SecurityToken as JsonWebToken;
            var licKey = jwt?.GetPayloadValue<string>("lic");
            var machId = jwt?.GetPayloadValue<string>("mid");
            var plan = jwt?.GetPayloadValue<string>("plan");

            // Beyond the audience check, the lic and mid claims must match exactly; if reading a
            // claim throws, the catch below returns that exception's message as the failure.
            if (licKey != expectedLicenseKey)
                return new OfflineVerifyResult(false, "License key mismatch.", null, null);

            if (machId != expectedMachineId)
                return new OfflineVerifyResult(false, "Device mismatch.", null, null);

            return new OfflineVerifyResult(
                true, "Valid.", plan, jwt?.ValidTo);
        }
        catch (Exception ex)
        {
            return new OfflineVerifyResult(false, ex.Message, null, null);
        }
    }
}

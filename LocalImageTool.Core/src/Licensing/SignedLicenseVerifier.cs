using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LocalImageTool.Core.Licensing;

/// <summary>
/// The signed part of a license file. Times are UTC; the hashes are lowercase SHA-256 hex.
/// </summary>
public sealed record LicensePayload(
    int SchemaVersion,
    string LicenseId,
    ProductEdition Edition,
    LicenseKind Kind,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt,
    string? InstallationHash,
    string? OrderReferenceHash);

/// <summary>
/// license.json: the payload as base64 of its UTF-8 JSON, and a base64 signature over those bytes.
/// </summary>
public sealed record SignedLicenseEnvelope(string Payload, string Signature, string Algorithm, string KeyId);

public sealed record SignedLicenseVerificationResult(
    bool IsValid,
    ProductEdition Edition,
    LicensePayload? Payload,
    string? Algorithm,
    string? Error)
{
    public static SignedLicenseVerificationResult Invalid(string error, string? algorithm = null)
        => new(false, ProductEdition.Free, null, algorithm, error);
}

public sealed record LocalLicenseState(
    ProductEdition Edition,
    LicensePayload? Payload,
    string? LicensePath,
    string? Error,
    string? InstallationCode,
    string SettingsDirectory,
    SignedLicenseVerificationResult? Verification);

public static class SignedLicenseVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static SignedLicenseVerificationResult Verify(
        string licenseJson,
        string publicKeyPem,
        DateTimeOffset nowUtc,
        string? installationCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        SignedLicenseEnvelope? envelope;
        byte[] payloadBytes, signature;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(licenseJson, JsonOptions);
            if (envelope is null || envelope.Payload is null || envelope.Signature is null)
            {
                return SignedLicenseVerificationResult.Invalid("ライセンスの形式が正しくありません。");
            }
            payloadBytes = Convert.FromBase64String(envelope.Payload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return SignedLicenseVerificationResult.Invalid("ライセンスの形式が正しくありません。");
        }

        var padding = envelope.Algorithm switch
        {
            LicenseSecurity.CurrentAlgorithm => RSASignaturePadding.Pss,
            LicenseSecurity.LegacyAlgorithm => RSASignaturePadding.Pkcs1,
            _ => null
        };
        if (padding is null)
        {
            return SignedLicenseVerificationResult.Invalid("対応していない署名方式です。");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!string.Equals(envelope.KeyId, LicenseSecurity.ComputeKeyId(rsa), StringComparison.Ordinal))
        {
            return SignedLicenseVerificationResult.Invalid("ライセンスの署名鍵が一致しません。", envelope.Algorithm);
        }
        if (!rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, padding))
        {
            return SignedLicenseVerificationResult.Invalid("ライセンスの署名が正しくありません。", envelope.Algorithm);
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes), JsonOptions);
        }
        catch (JsonException)
        {
            payload = null;
        }
        var error = payload is null ? "ライセンスの内容を読み取れません。" : CheckPayload(payload, nowUtc, installationCode);
        return error is null
            ? new SignedLicenseVerificationResult(true, payload!.Edition, payload, envelope.Algorithm, null)
            : SignedLicenseVerificationResult.Invalid(error, envelope.Algorithm);
    }

    /// <summary>
    /// Retail builds accept only a current-schema, PSS-signed license for one purchaser that is
    /// bound to this installation and to an order.
    /// </summary>
    public static bool IsRetailDeviceLicense(SignedLicenseVerificationResult result)
        => result is { IsValid: true, Algorithm: LicenseSecurity.CurrentAlgorithm, Payload: { } payload }
           && payload.SchemaVersion == LicenseSecurity.CurrentSchemaVersion
           && payload.Kind != LicenseKind.Shared
           && payload.InstallationHash is not null
           && payload.OrderReferenceHash is not null;

    private static string? CheckPayload(LicensePayload payload, DateTimeOffset nowUtc, string? installationCode)
    {
        if (payload.SchemaVersion is < 1 or > LicenseSecurity.CurrentSchemaVersion)
        {
            return "対応していないライセンス形式です。";
        }
        if (payload.Edition is not (ProductEdition.Standard or ProductEdition.Pro)
            || !LicenseSecurity.IsLicenseIdCompatible(payload.LicenseId, payload.Edition, payload.Kind))
        {
            return "ライセンスIDが正しくありません。";
        }
        if (payload.IssuedAt > nowUtc)
        {
            return "ライセンスの発行日時が正しくありません。";
        }
        if (payload.ExpiresAt is { } expiresAt && expiresAt <= nowUtc)
        {
            return "ライセンスの有効期限が切れています。";
        }
        if (payload.InstallationHash is not null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installationCode)
                    || !LicenseSecurity.FixedTimeEqualsHex(payload.InstallationHash, LicenseSecurity.ComputeInstallationHash(installationCode!)))
                {
                    return "このライセンスは別のインストール用です。";
                }
            }
            catch (ArgumentException exception)
            {
                return exception.Message;
            }
        }
        return payload.OrderReferenceHash is null || LicenseSecurity.IsSha256Hex(payload.OrderReferenceHash)
            ? null
            : "注文参照が正しくありません。";
    }
}

/*
 * Checks signed licenses with a fresh RSA key pair per test class instance and a random
 * installation code. Sign serializes a payload to JSON, signs it with RSA-PSS over SHA-256 and
 * wraps it in an envelope. SignedLicenseVerifier is expected to accept it at a fixed instant and
 * to refuse tampered, wrong-key, expired and wrongly bound licenses. LocalLicenseLoader is checked
 * for which of two license files it picks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LocalImageTool.Core.Licensing;

namespace LocalImageTool.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fixed instant keeps the validity window independent of the clock: payloads run from one
    /// day before it to thirty days after.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _installationCode = LicenseSecurity.CreateInstallationCode(RandomNumberGenerator.GetBytes(32));

    public void Dispose() => _key.Dispose();

    private string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Binds the license to this instance's installation code through its hash. The order reference
    /// is stored only as a hash.
    /// </summary>
    private LicensePayload Payload(LicenseKind kind = LicenseKind.Purchaser) => new(
        LicenseSecurity.CurrentSchemaVersion,
        LicenseSecurity.CreateLicenseId(ProductEdition.Pro, kind),
        ProductEdition.Pro,
        kind,
        Now.AddDays(-1),
        Now.AddDays(30),
        LicenseSecurity.ComputeInstallationHash(_installationCode),
        LicenseSecurity.ComputeOrderReferenceHash("BOOTH-12345"));

    /// <summary>
    /// The tamper function alters the payload bytes after signing, so the envelope carries a
    /// signature that no longer matches. Without a key id argument, the id is computed from the
    /// signing key.
    /// </summary>
    private string Sign(LicensePayload payload, string? keyId = null, Func<byte[], byte[]>? tamper = null)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.Serialize(new SignedLicenseEnvelope(
            Convert.ToBase64String(tamper?.Invoke(bytes) ?? bytes),
            Convert.ToBase64String(signature),
            LicenseSecurity.CurrentAlgorithm,
            keyId ?? LicenseSecurity.ComputeKeyId(_key)));
    }

    [Fact]
    public void ValidPssLicenseIsAcceptedAsARetailDeviceLicense()
    {
        var result = SignedLicenseVerifier.Verify(Sign(Payload()), PublicKeyPem, Now, _installationCode);
        Assert.True(result.IsValid, result.Error);
        Assert.Equal(ProductEdition.Pro, result.Edition);
        Assert.True(SignedLicenseVerifier.IsRetailDeviceLicense(result));
    }

    [Fact]
    public void TamperedWrongKeyExpiredAndOtherInstallationLicensesAreRefused()
    {
        // Edition serializes as a number, so swapping 2 for 1 changes the edition text while the
        // signature still covers the original bytes. Each refusal is told apart by a word in its
        // error message.
        var tampered = Sign(Payload(), tamper: bytes => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("\"Edition\":2", "\"Edition\":1")));
        Assert.Contains("署名", SignedLicenseVerifier.Verify(tampered, PublicKeyPem, Now, _installationCode).Error);
        Assert.Contains("鍵", SignedLicenseVerifier.Verify(Sign(Payload(), keyId: "0000000000000000"), PublicKeyPem, Now, _installationCode).Error);
        // Thirty-one days past Now is one day beyond the payload's expiry.
        Assert.Contains("期限", SignedLicenseVerifier.Verify(Sign(Payload()), PublicKeyPem, Now.AddDays(31), _installationCode).Error);
        var otherInstallation = LicenseSecurity.CreateInstallationCode(RandomNumberGenerator.GetBytes(32));
        Assert.False(SignedLicenseVerifier.Verify(Sign(Payload()), PublicKeyPem, Now, otherInstallation).IsValid);
        // Leaving out the installation code fails just as a different code does.
        Assert.False(SignedLicenseVerifier.Verify(Sign(Payload()), PublicKeyPem, Now).IsValid);
    }

    [Fact]
    public void SharedLicenseIsValidButNotARetailDeviceLicense()
    {
        var result = SignedLicenseVerifier.Verify(Sign(Payload(LicenseKind.Shared)), PublicKeyPem, Now, _installationCode);
        Assert.True(result.IsValid, result.Error);
        Assert.False(SignedLicenseVerifier.IsRetailDeviceLicense(result));
    }

    [Fact]
    public void LoaderPrefersTheSettingsCopyAndSkipsASharedOne()
    {
        using var folder = new TempFolder();
        var appDirectory = Path.Combine(folder.Path, "app");
        var settings = Path.Combine(folder.Path, "local", "LocalImageTool");
        Directory.CreateDirectory(appDirectory);
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(appDirectory, LocalLicenseLoader.LicenseFileName), Sign(Payload()));
        // The settings copy is a Standard license, different from the Pro copy in the app
        // directory, so the result shows which file was read. It lives in a LocalImageTool folder
        // under the local root passed to Load.
        File.WriteAllText(Path.Combine(settings, LocalLicenseLoader.LicenseFileName), Sign(Payload() with { Edition = ProductEdition.Standard, LicenseId = LicenseSecurity.CreateLicenseId(ProductEdition.Standard, LicenseKind.Purchaser) }));

        var state = LocalLicenseLoader.Load(PublicKeyPem, appDirectory, Path.Combine(folder.Path, "local"), Now, _installationCode);
        Assert.Equal(ProductEdition.Standard, state.Edition);
        Assert.Equal(Path.Combine(settings, LocalLicenseLoader.LicenseFileName), state.LicensePath);

        // A Shared license in the settings folder is skipped, and the loader falls back to the app
        // directory's Pro copy.
        File.WriteAllText(Path.Combine(settings, LocalLicenseLoader.LicenseFileName), Sign(Payload(LicenseKind.Shared)));
        var fallback = LocalLicenseLoader.Load(PublicKeyPem, appDirectory, Path.Combine(folder.Path, "local"), Now, _installationCode);
        Assert.Equal(ProductEdition.Pro, fallback.Edition);
        Assert.Equal(Path.Combine(appDirectory, LocalLicenseLoader.LicenseFileName), fallback.LicensePath);
    }
}

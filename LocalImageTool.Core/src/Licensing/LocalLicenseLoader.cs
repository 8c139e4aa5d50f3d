/*
 * Looks for license.json first under a LocalImageTool folder in local application data, then
 * beside the executable, and returns the first file that verifies and is a retail device license.
 * Each rejected or unreadable file adds a path-prefixed message, and if none succeeds the state
 * falls back to Free carrying those messages.
 */
using System.IO;
using System.Security;

namespace LocalImageTool.Core.Licensing;

/// <summary>
/// 設定ディレクトリ、次に exe 隣接ディレクトリの順で署名付きライセンスを探す。
/// </summary>
public static class LocalLicenseLoader
{
    public const string LicenseFileName = "license.json";

    public static LocalLicenseState Load(
        string publicKeyPem,
        string applicationDirectory,
        string localApplicationDataDirectory,
        DateTimeOffset nowUtc,
        string? installationCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(localApplicationDataDirectory);

        var settings_directory = Path.Combine(Path.GetFullPath(localApplicationDataDirectory), "LocalImageTool");
        string[] candidates =
        [
            Path.Combine(settings_directory, LicenseFileName),
            Path.Combine(Path.GetFullPath(applicationDirectory), LicenseFileName),
        ];

        var errors = new List<string>();
        // Case-insensitive Distinct skips the second path when both directories resolve to the
        // same file, so it is not verified twice.
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path)) continue;
            try
            {
                var result = SignedLicenseVerifier.Verify(File.ReadAllText(path), publicKeyPem, nowUtc, installationCode);
                if (result.IsValid)
                {
                    if (!SignedLicenseVerifier.IsRetailDeviceLicense(result))
                    {
                        errors.Add($"{path}: 正式販売版では購入者別・1プロファイル固定のv2ライセンスだけを使用できます。");
                        continue;
                    }

                    return new LocalLicenseState(result.Edition, result.Payload, path, null, installationCode, settings_directory, result);
                }
                errors.Add($"{path}: {result.Error}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                errors.Add($"{path}: {ex.Message}");
            }
        }

        // The error is null when no candidate file exists, which tells a missing license apart
        // from a rejected one.
        return new LocalLicenseState(ProductEdition.Free, null, null,
            errors.Count == 0 ? null : string.Join(Environment.NewLine, errors), installationCode, settings_directory, null);
    }
}

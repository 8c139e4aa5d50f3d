/*
 * Creates and checks licensing identifiers: random license IDs tagged with an edition code,
 * grouped installation codes derived from a secret of at least 32 bytes, and lowercase SHA-256 hex
 * digests of normalized installation codes and order references. The lengths checked in
 * IsStrongLicenseId and NormalizeInstallationCode follow from the byte counts passed to
 * EncodeBase32, and FixedTimeEqualsHex compares such digests.
 */
using System.Security.Cryptography;
using System.Text;

namespace LocalImageTool.Core.Licensing;

public static class LicenseSecurity
{
    public const int CurrentSchemaVersion = 2;
    public const string CurrentAlgorithm = "RSA-PSS-SHA256";
    public const string LegacyAlgorithm = "RSA-PKCS1-SHA256";

    private const string Base32Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string CreateLicenseId(ProductEdition edition, LicenseKind kind)
    {
        if (edition == ProductEdition.Free || !Enum.IsDefined(edition)) throw new ArgumentOutOfRangeException(nameof(edition));
        if (kind == 0 || !Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // Shared kind takes precedence over edition, so a Shared Pro and a Shared Standard ID both
        // carry "SHR"; IsLicenseIdCompatible repeats this mapping and must stay in step with it.
        var edition_code = kind == LicenseKind.Shared ? "SHR" : edition == ProductEdition.Standard ? "STD" : "PRO";
        // 16 random bytes are 128 bits, which EncodeBase32 turns into 25 full characters plus one
        // padded character, 26 in all, the length IsStrongLicenseId requires.
        Span<byte> value = stackalloc byte[16];
        RandomNumberGenerator.Fill(value);
        return "LIT-" + edition_code + "-" + EncodeBase32(value);
    }

    public static bool IsStrongLicenseId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 3 && string.Equals(parts[0], "LIT", StringComparison.Ordinal)
            && parts[1] is "STD" or "PRO" or "SHR" && parts[2].Length == 26
            && parts[2].All(character => Base32Alphabet.IndexOf(character) >= 0);
    }

    public static bool IsLicenseIdCompatible(string? value, ProductEdition edition, LicenseKind kind)
    {
        if (!IsStrongLicenseId(value) || edition == ProductEdition.Free || !Enum.IsDefined(edition) || kind == 0 || !Enum.IsDefined(kind)) return false;
        var edition_code = kind == LicenseKind.Shared ? "SHR" : edition == ProductEdition.Standard ? "STD" : "PRO";
        return string.Equals(value!.Split('-', StringSplitOptions.RemoveEmptyEntries)[1], edition_code, StringComparison.Ordinal);
    }

    public static string CreateInstallationCode(ReadOnlySpan<byte> secret)
    {
        if (secret.Length < 32) throw new ArgumentException("インストール秘密値は32バイト以上必要です。", nameof(secret));
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(secret, hash);
        // The first 20 hash bytes are 160 bits, exactly 32 characters with no padding, emitted as
        // "LIT2-" followed by eight hyphen-separated groups of four.
        var encoded = EncodeBase32(hash[..20]);
        return "LIT2-" + string.Join('-', Enumerable.Range(0, encoded.Length / 4).Select(index => encoded.Substring(index * 4, 4)));
    }

    public static string NormalizeInstallationCode(string installationCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationCode);
        // Dropping whitespace and hyphens and upper-casing lets a typed code in any grouping or
        // case reduce to "LIT2" plus 32 characters, 36 in all.
        var value = new string(installationCode.Where(character => !char.IsWhiteSpace(character) && character != '-')
            .Select(char.ToUpperInvariant).ToArray());
        if (value.Length != 36 || !value.StartsWith("LIT2", StringComparison.Ordinal)
            || value[4..].Any(character => Base32Alphabet.IndexOf(character) < 0))
        {
            throw new ArgumentException("インストールコードの形式が正しくありません。", nameof(installationCode));
        }
        return value;
    }

    public static string ComputeInstallationHash(string installationCode)
        => ComputeHexHash(NormalizeInstallationCode(installationCode));

    public static string ComputeOrderReferenceHash(string orderReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(orderReference);
        // Trimming, NFKC folding and upper-casing happen before the length check, so the 3 to 200
        // limit applies to the exact text that is hashed.
        var normalized = orderReference.Trim().Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        if (normalized.Length is < 3 or > 200)
            throw new ArgumentException("注文参照は3文字以上200文字以下で指定してください。", nameof(orderReference));
        return ComputeHexHash(normalized);
    }

    public static bool IsSha256Hex(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    public static bool FixedTimeEqualsHex(string expected, string actual)
        => IsSha256Hex(expected) && IsSha256Hex(actual)
           && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual));

    public static string ComputeKeyId(RSA rsa)
    {
        ArgumentNullException.ThrowIfNull(rsa);
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        try
        {
            // The key ID is the first 16 hex characters, 8 bytes, of the SHA-256 of the exported
            // SubjectPublicKeyInfo, in lowercase.
            return Convert.ToHexString(SHA256.HashData(publicKey))[..16].ToLowerInvariant();
        }
        finally { CryptographicOperations.ZeroMemory(publicKey); }
    }

    private static string ComputeHexHash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static string EncodeBase32(ReadOnlySpan<byte> bytes)
    {
        var builder = new StringBuilder((int)Math.Ceiling(bytes.Length * 8 / 5.0));
        int buffer = 0, bits = 0;
        foreach (var value in bytes)
        {
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(Base32Alphabet[(buffer >> bits) & 31]);
            }
        }
        // Leftover bits, 3 for a 16-byte input, are shifted left and padded with zeros on the
        // right to form one final character.
        if (bits > 0) builder.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return builder.ToString();
    }
}

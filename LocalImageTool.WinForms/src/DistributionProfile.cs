/*
 * Reads an optional JSON profile next to the executable and builds the record only when the
 * channel is "Vector" and both purchase links are HTTPS on booth.pm or a subdomain. In every other
 * case, including an absent, unreadable or malformed file, it returns null instead of throwing.
 */
namespace LocalImageTool.WinForms;

internal sealed record DistributionProfile(Uri StandardPurchaseUri, Uri ProPurchaseUri)
{
    public const string FileName = "VECTOR-DISTRIBUTION.json";

    public string Channel => "Vector";

    public static DistributionProfile? LoadFromBaseDirectory()
    {
        var filePath = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var document = System.Text.Json.JsonSerializer.Deserialize<DistributionProfileDocument>(
                File.ReadAllText(filePath),
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // One invalid link rejects the whole profile.
            if (document is null
                || !string.Equals(document.Channel, "Vector", StringComparison.OrdinalIgnoreCase)
                || !TryParseBoothPurchaseUri(document.StandardPurchaseUrl, out var standardPurchaseUri)
                || !TryParseBoothPurchaseUri(document.ProPurchaseUrl, out var proPurchaseUri))
            {
                return null;
            }

            return new DistributionProfile(standardPurchaseUri, proPurchaseUri);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is System.Text.Json.JsonException)
        {
            // Only I/O, access and JSON errors become null; any other exception reaches the
            // caller.
            return null;
        }
    }

    private static bool TryParseBoothPurchaseUri(string? value, out Uri uri)
    {
        // On failure the out value is null despite its non-nullable type.
        uri = null!;
        // "shop.booth.pm" passes, while "notbooth.pm" fails because the suffix check needs the
        // leading dot.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsedUri)
            || !string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || (!string.Equals(parsedUri.Host, "booth.pm", StringComparison.OrdinalIgnoreCase)
                && !parsedUri.Host.EndsWith(".booth.pm", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        uri = parsedUri;
        return true;
    }

    private sealed class DistributionProfileDocument
    {
        public string? Channel { get; init; }

        public string? StandardPurchaseUrl { get; init; }

        public string? ProPurchaseUrl { get; init; }
    }
}

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LocalImageTool.Core.Naming;

/// <summary>
/// Pattern tokens: {yyyy} {MM} {dd} {HH} {mm} {ss} {aperture} {shutter} {iso} {flash} {seq}
/// {original}; MissingValue stands in for a value the file does not have, once for each run of
/// adjacent date tokens when there is no capture date.
/// </summary>
public sealed record PhotoNamingOptions(string Pattern, string MissingValue)
{
    public int SequenceStart { get; init; } = 1;
}

public sealed record PhotoNamingData(
    string OriginalName,
    DateTime? CaptureDate = null,
    string? Aperture = null,
    string? Shutter = null,
    string? Iso = null,
    string? Flash = null);

public static class PhotoFileNameFormatter
{
    public static string Format(PhotoNamingOptions options, PhotoNamingData data, int sequence, string extension)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(data);
        string Date(string format) => data.CaptureDate?.ToString(format, CultureInfo.InvariantCulture) ?? options.MissingValue;
        string Value(string? value) => string.IsNullOrWhiteSpace(value) ? options.MissingValue : value!;

        var pattern = data.CaptureDate is null
            ? Regex.Replace(options.Pattern, @"(\{(yyyy|MM|dd|HH|mm|ss)\})+", _ => options.MissingValue)
            : options.Pattern;
        var name = new StringBuilder(pattern)
            .Replace("{yyyy}", Date("yyyy"))
            .Replace("{MM}", Date("MM"))
            .Replace("{dd}", Date("dd"))
            .Replace("{HH}", Date("HH"))
            .Replace("{mm}", Date("mm"))
            .Replace("{ss}", Date("ss"))
            .Replace("{aperture}", Value(data.Aperture))
            .Replace("{shutter}", Value(data.Shutter))
            .Replace("{iso}", Value(data.Iso))
            .Replace("{flash}", Value(data.Flash))
            .Replace("{seq}", sequence.ToString("D3", CultureInfo.InvariantCulture))
            .Replace("{original}", data.OriginalName)
            .ToString();

        // Characters Windows forbids in file names become "_", and a name that would end in a dot
        // or space or come out empty falls back to the original name.
        var safe = new string(name.Select(character => character < 32 || "<>:\"/\\|?*".IndexOf(character) >= 0 ? '_' : character).ToArray())
            .Trim().TrimEnd('.');
        return (safe.Length == 0 ? data.OriginalName : safe) + extension;
    }
}

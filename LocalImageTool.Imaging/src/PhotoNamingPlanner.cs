/*
 * Builds a renaming plan for a batch of media files. For each request it reads metadata: EXIF
 * through Magick for images, or a capture date for other kinds. It assigns sequence numbers in
 * capture-date order, while the returned plan keeps the input order. Each name is formatted from
 * the options, metadata, sequence and output extension, then passed through one
 * UniqueFileNameGenerator shared by the whole batch. The work runs on a thread-pool task, and
 * cancellation is checked once per file while metadata is read.
 */
using System.Globalization;
using ImageMagick;
using LocalImageTool.Core.Licensing;
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Imaging;

public static class PhotoNamingPlanner
{
    public static Task<IReadOnlyList<PhotoNamingPlanItem>> CreatePlanAsync(IReadOnlyList<ProcessingFileRequest> requests, PhotoNamingOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(options);
        // Passing the token to Task.Run means a token that is already cancelled yields a cancelled
        // task without running the plan.
        return Task.Run(() => CreatePlan(requests, options, cancellationToken), cancellationToken);
    }

    private static IReadOnlyList<PhotoNamingPlanItem> CreatePlan(IReadOnlyList<ProcessingFileRequest> requests, PhotoNamingOptions options, CancellationToken cancellationToken)
    {
        // ToArray forces every metadata read to happen here, once per file, so both later passes
        // reuse the same data.
        var candidates = requests.Select((request, index) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new Candidate(index, request, ReadMetadata(request));
        }).ToArray();

        // Files without a date sort last, and ties are broken by path ignoring case. With
        // SequenceStart 1 and files dated late, undated and early, the numbers are 2, 3 and 1.
        var sequenceByIndex = candidates
            .OrderBy(candidate => candidate.Metadata.CaptureDate ?? DateTime.MaxValue)
            .ThenBy(candidate => candidate.Request.SourcePath, StringComparer.OrdinalIgnoreCase)
            .Select((candidate, position) => (candidate.Index, Sequence: options.SequenceStart + position))
            .ToDictionary(item => item.Index, item => item.Sequence);

        // Names are generated in input order, so when two files format to the same name, the
        // earlier request passes through the generator first.
        var uniqueNames = new UniqueFileNameGenerator();
        return candidates.Select(candidate =>
        {
            var sequence = sequenceByIndex[candidate.Index];
            var baseName = PhotoFileNameFormatter.Format(options, candidate.Metadata, sequence, GetOutputExtension(candidate.Request));
            baseName = uniqueNames.Generate(baseName);
            // The chosen name is stored both in the copied request's DesiredFileName and on the
            // plan item.
            return new PhotoNamingPlanItem(candidate.Request with { DesiredFileName = baseName }, candidate.Metadata, sequence, baseName);
        }).ToArray();
    }

    private static PhotoNamingData ReadMetadata(ProcessingFileRequest request)
    {
        // Called before any Magick type is touched, including for non-image files.
        ImageMagickRuntime.EnsureInitialized();
        var stem = Path.GetFileNameWithoutExtension(request.SourcePath);
        if (request.Kind != ProcessingFileKind.Image)
        {
            // Only the Pro edition reads the embedded video date; other editions use the
            // file's creation time directly.
            var captureDate = request.Edition == ProductEdition.Pro
                ? VideoCaptureDateReader.Read(request.SourcePath).CaptureDate
                : File.GetCreationTime(request.SourcePath);
            return new PhotoNamingData(stem, captureDate);
        }

        // Only MagickException is absorbed; it leaves just the stem, so the file sorts among
        // undated ones.
        try
        {
            using var image = new MagickImage(request.SourcePath);
            var exif = image.GetExifProfile();
            if (exif is null)
            {
                return new PhotoNamingData(stem);
            }

            var captureDate = ParseExifDate(GetValue(exif, ExifTag.DateTimeOriginal));
            var apertureValue = GetValue(exif, ExifTag.FNumber);
            var shutterValue = GetValue(exif, ExifTag.ExposureTime);
            var isoValue = GetValue(exif, ExifTag.ISOSpeedRatings);
            var flashValue = GetValue(exif, ExifTag.Flash);

            var aperture = FormatAperture(apertureValue);
            var shutter = FormatShutter(shutterValue);
            var iso = FirstScalar(isoValue);
            var flash = FormatFlash(flashValue);

            return new PhotoNamingData(stem, captureDate, aperture, shutter, iso, flash);
        }
        catch (MagickException)
        {
            return new PhotoNamingData(stem);
        }
    }

    /// <summary>
    /// Non-image files, and image formats not listed here, keep the extension of the effective
    /// desired file name.
    /// </summary>
    private static string GetOutputExtension(ProcessingFileRequest request)
        => request.Kind != ProcessingFileKind.Image
            ? Path.GetExtension(request.EffectiveDesiredFileName)
            : request.OutputFormat switch
            {
                ImageOutputFormat.Jpeg => ".jpg",
                ImageOutputFormat.Png => ".png",
                ImageOutputFormat.WebP => ".webp",
                _ => Path.GetExtension(request.EffectiveDesiredFileName)
            };

    /// <summary>
    /// Returns the boxed EXIF value, or null when the tag is absent.
    /// </summary>
    private static object? GetValue<T>(IExifProfile profile, ExifTag<T> tag)
    {
        var exifValue = profile.GetValue(tag);
        return exifValue is null ? null : (object?)exifValue.Value;
    }

    /// <summary>
    /// A missing value, or text not in the EXIF colon-separated layout, gives null.
    /// </summary>
    private static DateTime? ParseExifDate(object? value)
        => DateTime.TryParseExact(FirstScalar(value), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static string? FormatAperture(object? value)
    {
        var text = FirstScalar(value);
        // "28/10" becomes "f2.8" and "4" becomes "f4". Text that is not numeric is kept after an
        // "f" prefix.
        return TryReadRational(text, out var number) ? $"f{number:0.#}" : string.IsNullOrWhiteSpace(text) ? null : $"f{text}";
    }

    private static string? FormatShutter(object? value)
    {
        var text = FirstScalar(value);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var parts = text.Split('/');
        // "1/250" becomes "1-250s" without dividing. Other fractions such as "10/4" are divided,
        // giving "2.5s". Unparseable text has its slashes turned into dashes.
        if (parts.Length == 2 && parts[0] == "1")
        {
            return "1-" + parts[1] + "s";
        }

        return TryReadRational(text, out var seconds) ? $"{seconds:0.###}s" : text.Replace('/', '-') + "s";
    }

    private static string? FormatFlash(object? value)
    {
        if (!ulong.TryParse(FirstScalar(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out var flags))
        {
            return null;
        }

        // Bit 0 of the EXIF Flash tag means the flash fired: 25 (0x19) gives "flash" and 16 gives
        // "noflash".
        return (flags & 0x1) == 0x1 ? "flash" : "noflash";
    }

    /// <summary>
    /// Arrays, such as ISO ratings, yield only their first element, and an empty collection gives
    /// null. Strings are checked before IEnumerable so they are not split into characters.
    /// </summary>
    private static string? FirstScalar(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is string text)
        {
            return text;
        }

        if (value is System.Collections.IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                return Convert.ToString(item, CultureInfo.InvariantCulture);
            }

            return null;
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static bool TryReadRational(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Split('/');
        // A zero denominator skips this branch, and the whole text, slash included, then fails the
        // final parse.
        if (parts.Length == 2 &&
            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator) &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator) &&
            denominator != 0)
        {
            value = numerator / denominator;
            return true;
        }

        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Index is the request's position in the input and keys the sequence lookup.
    /// </summary>
    private sealed record Candidate(int Index, ProcessingFileRequest Request, PhotoNamingData Metadata);
}

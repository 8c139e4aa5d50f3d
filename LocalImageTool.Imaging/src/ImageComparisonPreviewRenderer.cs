/*
 * Builds a before-and-after preview by running the real processing pipeline on one request into a
 * throwaway folder. It then loads the source and the output with Magick.NET, reads their full
 * sizes and encodes each as a shrunken PNG. The folder is removed in a finally block whether
 * processing succeeds, fails or is canceled.
 */
using ImageMagick;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Imaging;

/// <summary>
/// Both sides as PNG no larger than the requested long edge; the sizes are those of the full
/// images.
/// </summary>
public sealed record ImageComparisonPreview(
    byte[] OriginalPng,
    byte[] ProcessedPng,
    uint OriginalWidth,
    uint OriginalHeight,
    uint ProcessedWidth,
    uint ProcessedHeight,
    long OutputBytes,
    int? EffectiveQuality,
    bool QualityProtectionApplied,
    bool TargetCapacityMet);

public sealed class ImageComparisonPreviewRenderer
{
    /// <summary>
    /// The processed side is what 処理を開始 would write: the request runs through the real
    /// pipeline into a temporary folder, which is deleted afterwards.
    /// </summary>
    public async Task<ImageComparisonPreview> RenderAsync(
        ProcessingFileRequest request,
        int maximumLongEdge,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A fresh GUID on each call keeps concurrent previews from sharing an output folder.
        var directory = Path.Combine(ImageMagickRuntime.EnsureInitialized().SessionDirectory, $"preview-{Guid.NewGuid():N}");
        try
        {
            // Only the output directory is swapped via with, so the caller's request keeps its own
            // folder.
            var result = await new LocalFileProcessingPipeline()
                .ProcessAsync(request with { OutputDirectory = directory }, cancellationToken)
                .ConfigureAwait(false);
            if (result.Status != ProcessingStatus.Succeeded || result.OutputPath is null)
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "プレビュー用の画像を処理できませんでした。");
            }

            return await Task.Run(() =>
            {
                using var original = new MagickImage(request.SourcePath);
                // The source is turned by its orientation tag before its size is read; the
                // processed file is read without turning.
                original.AutoOrient();
                using var processed = new MagickImage(result.OutputPath);
                // Sizes are taken before ToPng, because Resize changes the images in place; read
                // afterwards, they would be the preview sizes.
                var (originalWidth, originalHeight, processedWidth, processedHeight) =
                    (original.Width, original.Height, processed.Width, processed.Height);
                cancellationToken.ThrowIfCancellationRequested();
                return new ImageComparisonPreview(
                    ToPng(original, maximumLongEdge),
                    ToPng(processed, maximumLongEdge),
                    originalWidth,
                    originalHeight,
                    processedWidth,
                    processedHeight,
                    result.OutputBytes ?? new FileInfo(result.OutputPath).Length,
                    result.EffectiveQuality,
                    result.QualityProtectionApplied,
                    result.TargetCapacityMet);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    /// <summary>
    /// Shrinks only, keeping the aspect ratio.
    /// </summary>
    private static byte[] ToPng(MagickImage image, int maximumLongEdge)
    {
        // Greater makes the resize apply only to larger images: a 4000×3000 image with a limit of
        // 1200 becomes 1200×900, while an 800×600 image stays as it is.
        image.Resize(new MagickGeometry((uint)maximumLongEdge, (uint)maximumLongEdge) { Greater = true });
        return image.ToByteArray(MagickFormat.Png);
    }
}

using LocalImageTool.Core.Licensing;

namespace LocalImageTool.Core.Processing;

/// <summary>
/// Enum values follow the order of MainForm's combo boxes, which use them as indexes.
/// </summary>
public enum ImageOutputFormat
{
    KeepOriginal,
    Jpeg,
    Png,
    WebP
}

public enum ImageResizeMode
{
    KeepOriginal,
    LongEdge,
    FitBox,
    Percentage
}

public enum ImageFitMode
{
    FitInside,
    CenterCrop,
    Stretch
}

public enum ImageResamplingStyle
{
    Smooth,
    Pixel
}

[Flags]
public enum ImageMetadataRemoval
{
    None = 0,
    Camera = 1,
    Capture = 2,
    Gps = 4
}

public enum ImageCapacityMode
{
    Disabled,
    FileTarget,
    SourceRatio
}

/// <summary>
/// Images are decoded and re-encoded; every other kind is copied byte for byte under its new name.
/// </summary>
public enum ProcessingFileKind
{
    Image,
    FileRename
}

public enum ProcessingStatus
{
    Pending,
    Succeeded,
    Failed,
    Canceled
}

public sealed record ImageResizeOptions(
    ImageResizeMode Mode,
    int LongEdgePixels,
    int WidthPixels,
    int HeightPixels,
    decimal Percentage,
    ImageFitMode FitMode,
    bool AllowUpscale,
    ImageResamplingStyle ResamplingStyle);

public sealed record ImageCapacityOptions(
    ImageCapacityMode Mode,
    long TargetBytes,
    decimal SourceSizePercentage,
    bool QualityProtection);

public sealed record ProcessingFileRequest(
    string SourcePath,
    ProcessingFileKind Kind,
    string? OutputDirectory,
    string DesiredFileName,
    ProductEdition Edition,
    int JpegQuality,
    ImageOutputFormat OutputFormat,
    int WebPQuality,
    ImageResizeOptions? Resize,
    ImageMetadataRemoval MetadataRemoval,
    ImageCapacityOptions? Capacity)
{
    /// <summary>
    /// The source file's bytes when a cache already holds them; the pipeline decodes these instead
    /// of reading the file again.
    /// </summary>
    public byte[]? CachedSourceBytes { get; init; }

    public string EffectiveDesiredFileName => string.IsNullOrWhiteSpace(DesiredFileName)
        ? Path.GetFileName(SourcePath)
        : DesiredFileName;
}

public sealed record FileProcessingResult(
    ProcessingFileRequest Request,
    ProcessingStatus Status,
    string? OutputPath,
    int Attempts,
    string? ErrorMessage,
    long? OutputBytes,
    int? EffectiveQuality,
    bool QualityProtectionApplied,
    long? TargetBytes,
    bool TargetCapacityMet,
    string? RequestedFileName,
    string? FinalFileName,
    bool FileNameShortened)
{
    public static FileProcessingResult Failed(ProcessingFileRequest request, string message, int attempts)
        => new(request, ProcessingStatus.Failed, null, attempts, message, null, null, false, null, false, null, null, false);
}

public sealed record ProcessingProgress(
    FileProcessingResult Result,
    int CompletedCount,
    int TotalCount,
    string CurrentSourcePath);

public sealed record DiscoveredFile(string FullPath, string RelativeDirectory);

public sealed record OutputCommitResult(
    string Path,
    string RequestedFileName,
    string FinalFileName,
    bool FileNameShortened);

public sealed record ProPerformanceSettings(
    int ProcessingElementCount,
    int MaxConcurrency,
    long MaximumCachedFileBytes,
    long SourceCacheBudgetBytes,
    bool RamCacheEnabled);

public sealed record RamUsageSettings(
    bool RamOptimizationEnabled,
    long TotalPhysicalBytes,
    long AvailablePhysicalBytes,
    long ReserveBytes,
    long SourceCacheBudgetBytes,
    long MaximumCachedFileBytes,
    ulong ImageMagickMemoryLimitBytes,
    long MaximumInMemoryEncodedBytes);

/// <summary>
/// Zero means the figure could not be read; the policies treat that as unknown.
/// </summary>
public sealed record SystemMemorySnapshot(long TotalPhysicalBytes, long AvailablePhysicalBytes);

public interface IFileProcessingPipeline
{
    Task<FileProcessingResult> ProcessAsync(ProcessingFileRequest request, CancellationToken cancellationToken = default);
}

public interface IWorkerFileProcessingPipeline : IFileProcessingPipeline
{
}

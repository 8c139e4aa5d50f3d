namespace LocalImageTool.Imaging;

/// <summary>
/// The ImageMagick limits set for this process, and the session folder its spill files go to.
/// </summary>
public sealed record ImageMagickRuntimeConfiguration(
    string SessionDirectory,
    ulong MemoryLimitBytes,
    ulong DiskLimitBytes,
    ulong MaximumMemoryRequestBytes,
    ulong MaximumProfileBytes,
    ulong MaximumWidth,
    ulong MaximumHeight,
    ulong MaximumImagesPerInput,
    ulong ThreadLimit,
    ulong MaximumPixelCount);

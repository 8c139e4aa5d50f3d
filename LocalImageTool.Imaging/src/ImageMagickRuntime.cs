/*
 * Sets up process-wide ImageMagick resource limits once and exposes the resulting settings along
 * with an image-size check. EnsureInitialized picks a writable temp root (local app data, then the
 * system temp path), prunes stale session folders there and creates a fresh session folder. It
 * then derives memory, disk and request limits from RamUsagePolicy and free disk space, applies
 * them to ResourceLimits, and caches an ImageMagickRuntimeConfiguration. Configuration and
 * ValidateDimensions read that cache, initializing on first use, and the session folder is deleted
 * at process exit.
 */
using ImageMagick;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Imaging;

public static class ImageMagickRuntime
{
    /// <summary>
    /// Serializes first-time initialization so the limits and temp directory are applied only once.
    /// </summary>
    private static readonly object Gate = new();
    private const ulong MinimumMemoryLimit = 256UL * 1024 * 1024;
    private const ulong MaximumMemoryLimit = 2UL * 1024 * 1024 * 1024;
    private const ulong MaximumDiskLimit = 8UL * 1024 * 1024 * 1024;
    private const ulong MinimumDiskLimit = 512UL * 1024 * 1024;
    private const ulong MaximumMemoryRequest = 256UL * 1024 * 1024;
    private const ulong MaximumProfileSize = 64UL * 1024 * 1024;
    private const ulong MaximumDimension = 100_000UL;
    private const ulong MaximumImagesPerInput = 16UL;
    private const ulong MaximumPixels = 400_000_000UL;

    /// <summary>
    /// Null until initialization succeeds; after that it is returned as is and never replaced.
    /// </summary>
    private static ImageMagickRuntimeConfiguration? _configuration;

    public static ImageMagickRuntimeConfiguration Configuration =>
        _configuration ?? EnsureInitialized();

    /// <summary>
    /// The localAppData argument only matters on the first successful call; later calls return the
    /// cached configuration whatever is passed.
    /// </summary>
    public static ImageMagickRuntimeConfiguration EnsureInitialized(string? localAppData = null)
    {
        if (_configuration is not null)
        {
            return _configuration;
        }

        lock (Gate)
        {
            if (_configuration is not null)
            {
                return _configuration;
            }

            var sessionDirectory = CreateSessionDirectory(localAppData);
            var memoryRequest = RamUsagePolicy.ResolveCurrent().ImageMagickMemoryLimitBytes;
            // A 100 MiB request becomes 256 MiB, and an 8 GiB request becomes 2 GiB.
            var memoryLimit = Math.Clamp(memoryRequest, MinimumMemoryLimit, MaximumMemoryLimit);
            var availableDisk = GetAvailableDiskBytes(sessionDirectory);
            // Uses one eighth of free space, kept between 512 MiB and 8 GiB: 40 GiB free gives 5
            // GiB, while an unknown size (0) falls back to 512 MiB.
            var diskLimit = availableDisk > 0
                ? (ulong)Math.Clamp(availableDisk / 8, MinimumDiskLimit, MaximumDiskLimit)
                : MinimumDiskLimit;
            // A quarter of the memory limit, kept between 64 MiB and 256 MiB: a 2 GiB limit gives
            // 256 MiB, and a 256 MiB limit gives 64 MiB.
            var requestLimit = Math.Min(MaximumMemoryRequest, Math.Max(MaximumProfileSize, memoryLimit / 4));

            // The disk limit was measured on this folder's drive, so ImageMagick's temporary files
            // are pointed there.
            MagickNET.SetTempDirectory(sessionDirectory);
            ResourceLimits.Memory = memoryLimit;
            // Since memoryLimit is at most 2 GiB, doubling it cannot overflow, and checked would
            // throw if it did.
            ResourceLimits.Area = checked(memoryLimit * 2);
            ResourceLimits.Disk = diskLimit;
            ResourceLimits.MaxMemoryRequest = requestLimit;
            ResourceLimits.MaxProfileSize = MaximumProfileSize;
            ResourceLimits.Width = MaximumDimension;
            ResourceLimits.Height = MaximumDimension;
            ResourceLimits.ListLength = MaximumImagesPerInput;

            ResourceLimits.Thread = 1;
            _configuration = new ImageMagickRuntimeConfiguration(
                sessionDirectory,
                memoryLimit,
                diskLimit,
                requestLimit,
                MaximumProfileSize,
                MaximumDimension,
                MaximumDimension,
                MaximumImagesPerInput,
                1,
                MaximumPixels);

            // Removes the folder on normal exit; folders left by crashes are pruned later by
            // CleanupOldSessions.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => TryDeleteDirectory(sessionDirectory);
            return _configuration;
        }
    }

    public static void ValidateDimensions(ulong width, ulong height)
    {
        var runtime = Configuration;
        // Rejecting zero first also keeps the division in the pixel check from dividing by zero.
        if (width == 0 || height == 0)
        {
            throw new InvalidDataException("画像の幅または高さを読み取れませんでした。");
        }

        if (width > runtime.MaximumWidth || height > runtime.MaximumHeight)
        {
            throw new InvalidDataException(
                $"画像の寸法が対応上限を超えています（最大 {runtime.MaximumWidth:N0} × {runtime.MaximumHeight:N0}）。");
        }

        // Dividing avoids overflowing width * height: 20000 × 20000 passes because 20000 is not
        // greater than 400,000,000 / 20000, but 20001 × 20000 is rejected.
        if (width > runtime.MaximumPixelCount / height)
        {
            throw new InvalidDataException(
                $"画像の総画素数が安全上限 {runtime.MaximumPixelCount:N0} を超えています。");
        }
    }

    /// <summary>
    /// Returns the first candidate root where both folders can be created; if every root fails, it
    /// throws with the last failure as the inner exception.
    /// </summary>
    private static string CreateSessionDirectory(string? localAppData)
    {
        Exception? failure = null;
        foreach (var root in CandidateTemporaryRoots(localAppData))
        {
            try
            {
                Directory.CreateDirectory(root);

                // Best-effort cleanup of interrupted sessions left behind by prior hard crashes.
                CleanupOldSessions(root, DateTime.UtcNow.AddDays(-2));
                // The process id and a GUID keep names unique, and the "session-" prefix is what
                // CleanupOldSessions matches.
                var sessionDirectory = Path.Combine(
                    root,
                    $"session-{Environment.ProcessId}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(sessionDirectory);
                return sessionDirectory;
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or ArgumentException
                or NotSupportedException
                or System.Security.SecurityException)
            {
                failure = exception;
            }
        }

        throw new IOException("画像処理用の一時フォルダを作成できませんでした。", failure);
    }

    /// <summary>
    /// Yields roots lazily so later candidates are only built if earlier ones fail; duplicates are
    /// dropped case-insensitively.
    /// </summary>
    private static IEnumerable<string> CandidateTemporaryRoots(string? localAppData)
    {
        var appData = string.IsNullOrWhiteSpace(localAppData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localAppData;
        var candidates = new[]
        {
            appData,
            Path.GetTempPath()
        };

        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            string root;
            try
            {
                // GetFullPath can throw on malformed input, in which case that candidate is
                // skipped.
                root = Path.Combine(Path.GetFullPath(candidate), "LocalImageTool", "ImageMagickTemp");
            }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                continue;
            }

            if (returned.Add(root))
            {
                yield return root;
            }
        }
    }

    /// <summary>
    /// Returns 0 when the drive root can't be found or queried, and the caller treats 0 as
    /// "unknown".
    /// </summary>
    private static ulong GetAvailableDiskBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrWhiteSpace(root)
                ? 0
                : (ulong)Math.Max(0L, new DriveInfo(root).AvailableFreeSpace);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If disk capacity is unavailable, still use a conservative ImageMagick Disk limit.
            return 0;
        }
    }

    /// <summary>
    /// Deletes top-level session-* folders last written before the threshold; folders that can't be
    /// read or deleted are left in place.
    /// </summary>
    private static void CleanupOldSessions(string root, DateTime thresholdUtc)
    {
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root, "session-*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(directory) < thresholdUtc)
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Runs during process exit, so failures are swallowed instead of raised.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/*
 * Splits physical memory into a protected reserve and a surplus. From that surplus it sizes a
 * source cache, a per-file cache cap, an ImageMagick memory limit and an in-memory encoding cap.
 * Each falls back to a fixed default or zero unless the surplus is large enough to enable
 * optimization.
 */
namespace LocalImageTool.Core.Processing;

public static class RamUsagePolicy
{
    public const long MinimumFreeBytes = 1024L * 1024 * 1024;
    public const double MinimumFreeFraction = 0.08;
    public const long MinimumOptimizationSurplusBytes = 256L * 1024 * 1024;
    public const long MaximumSourceCacheBytes = 1024L * 1024 * 1024;
    public const long MinimumCachedFileBytes = 16L * 1024 * 1024;
    public const long MaximumCachedFileBytes = 128L * 1024 * 1024;
    public const ulong DefaultImageMagickMemoryLimitBytes = 256UL * 1024 * 1024;
    public const ulong MaximumImageMagickMemoryLimitBytes = 2UL * 1024 * 1024 * 1024;
    public const long MaximumInMemoryEncodedBytes = 128L * 1024 * 1024;

    public static RamUsageSettings ResolveCurrent()
        => Resolve(SystemMemoryInfo.GetCurrent());

    public static RamUsageSettings Resolve(SystemMemorySnapshot memory)
        => Resolve(memory.TotalPhysicalBytes, memory.AvailablePhysicalBytes);

    public static RamUsageSettings Resolve(long totalPhysicalBytes, long availablePhysicalBytes)
    {
        if (totalPhysicalBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalPhysicalBytes));
        }

        if (availablePhysicalBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(availablePhysicalBytes));
        }

        // The reserve is 8% of total memory, rounded up, but at least 1 GiB. With 8 GiB total, 8%
        // is about 0.64 GiB, so the 1 GiB floor applies.
        var percentReserve = totalPhysicalBytes > 0
            ? checked((long)Math.Ceiling(totalPhysicalBytes * MinimumFreeFraction))
            : 0L;
        var reserve = Math.Max(MinimumFreeBytes, percentReserve);

        var surplus = Math.Max(0L, availablePhysicalBytes - reserve);
        // Optimization needs nonzero total memory and at least 256 MiB left over the reserve. With
        // 8 GiB total and 4 GiB available, the surplus is 3 GiB, so it is enabled.
        var optimizationEnabled = totalPhysicalBytes > 0
            && availablePhysicalBytes >= reserve
            && surplus >= MinimumOptimizationSurplusBytes;

        // Takes a third of the surplus, capped at 1 GiB, so 3 GiB of surplus gives exactly 1 GiB.
        var proposedCacheBudget = optimizationEnabled
            ? Math.Min(MaximumSourceCacheBytes, surplus / 3L)
            : 0L;
        // Takes an eighth of the budget, kept within 16 to 128 MiB, so a 1 GiB budget gives 128
        // MiB.
        var cachedFileBytes = proposedCacheBudget > 0
            ? Math.Clamp(proposedCacheBudget / 8L, MinimumCachedFileBytes, MaximumCachedFileBytes)
            : MinimumCachedFileBytes;
        // Takes half the surplus, kept within 256 MiB to 2 GiB, so 3 GiB of surplus gives 1.5 GiB.
        var imageMagickMemoryLimit = optimizationEnabled
            ? (ulong)Math.Clamp(
                surplus / 2L,
                MinimumOptimizationSurplusBytes,
                (long)MaximumImageMagickMemoryLimitBytes)
            : DefaultImageMagickMemoryLimitBytes;
        // Takes a quarter of the budget, kept within 16 to 128 MiB, so a 1 GiB budget gives 128
        // MiB. It is zero when optimization is off.
        var maximumInMemoryEncodedBytes = optimizationEnabled
            ? Math.Min(
                MaximumInMemoryEncodedBytes,
                Math.Max(MinimumCachedFileBytes, proposedCacheBudget / 4L))
            : 0L;

        return new RamUsageSettings(
            optimizationEnabled,
            totalPhysicalBytes,
            availablePhysicalBytes,
            reserve,
            proposedCacheBudget,
            cachedFileBytes,
            imageMagickMemoryLimit,
            maximumInMemoryEncodedBytes);
    }
}

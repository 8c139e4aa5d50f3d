/*
 * Derives the processing parallelism and cache sizes from processor count and physical memory. The
 * element count is the smaller of a processor-based limit and a memory-based limit. The cache
 * figures come from RamUsagePolicy, using the same memory values.
 */
namespace LocalImageTool.Core.Processing;

public static class ProPerformancePolicy
{
    public const long DefaultMaximumCachedFileBytes = 16L * 1024 * 1024;

    public static ProPerformanceSettings ResolveCurrent()
    {
        var memory = SystemMemoryInfo.GetCurrent();
        return Resolve(Environment.ProcessorCount, memory.TotalPhysicalBytes, memory.AvailablePhysicalBytes);
    }

    /// <summary>
    /// Passes the single memory figure as both total and available memory.
    /// </summary>
    public static ProPerformanceSettings Resolve(
        int processorCount,
        long totalAvailableMemoryBytes)
        => Resolve(processorCount, totalAvailableMemoryBytes, totalAvailableMemoryBytes);

    public static ProPerformanceSettings Resolve(
        int processorCount,
        long totalPhysicalMemoryBytes,
        long availablePhysicalMemoryBytes)
    {
        if (processorCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(processorCount));
        }

        if (totalPhysicalMemoryBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalPhysicalMemoryBytes));
        }

        if (availablePhysicalMemoryBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(availablePhysicalMemoryBytes));
        }

        // Allows about one element per two processors, rounded up: 12 processors give 6, 1 gives
        // 1, and 15 or more give 8.
        var hardwareElements = Math.Clamp((processorCount + 1) / 2, 1, 8);
        // Zero available memory falls into the first arm and gives 4, not 2. 6 GiB gives 4, and 12
        // GiB or more gives 8.
        var memoryElements = availablePhysicalMemoryBytes switch
        {
            <= 0 => 4,
            < 4L * 1024 * 1024 * 1024 => 2,
            < 8L * 1024 * 1024 * 1024 => 4,
            < 12L * 1024 * 1024 * 1024 => 6,
            _ => 8
        };

        var elementCount = Math.Max(1, Math.Min(hardwareElements, memoryElements));
        var ramUsage = RamUsagePolicy.Resolve(totalPhysicalMemoryBytes, availablePhysicalMemoryBytes);
        // When RAM optimization is off, the per-file cache cap falls back to the 16 MiB default.
        return new ProPerformanceSettings(
            elementCount,
            elementCount,
            ramUsage.RamOptimizationEnabled
                ? ramUsage.MaximumCachedFileBytes
                : DefaultMaximumCachedFileBytes,
            ramUsage.SourceCacheBudgetBytes,
            ramUsage.RamOptimizationEnabled);
    }
}

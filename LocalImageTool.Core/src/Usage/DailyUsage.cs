using LocalImageTool.Core.Licensing;

namespace LocalImageTool.Core.Usage;

public sealed record DailyUsageState(DateOnly Date, int ProcessedFileCount, long ProcessedBytes);

public interface IDailyUsageStore
{
    DailyUsageState Load(DateOnly today);

    void Save(DailyUsageState state);
}

public sealed class DailyQuotaService(ProductEdition edition)
{
    public const int FreeDailyFileLimit = 20;

    /// <summary>
    /// A state saved on another day counts as nothing processed today.
    /// </summary>
    public DailyUsageState Normalize(DailyUsageState state, DateOnly today)
        => state.Date == today ? state : new DailyUsageState(today, 0, 0);

    /// <summary>
    /// Paid editions have no daily limit.
    /// </summary>
    public bool CanProcess(DailyUsageState today)
        => edition != ProductEdition.Free || today.ProcessedFileCount < FreeDailyFileLimit;
}

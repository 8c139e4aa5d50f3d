using LocalImageTool.Core.Usage;

namespace LocalImageTool.Core.Processing;

/// <summary>
/// Applies the edition's daily file limit: a file past the limit fails without being processed,
/// and each success is counted. Files pass the check one at a time; files still running hold
/// their place, so parallel files cannot overshoot the limit.
/// </summary>
public sealed class QuotaEnforcedPipeline(IFileProcessingPipeline inner, DailyQuotaService quota, IDailyUsageStore store) : IFileProcessingPipeline
{
    private readonly object _gate = new();
    private int _running;

    public async Task<FileProcessingResult> ProcessAsync(ProcessingFileRequest request, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var usage = LoadToday();
            if (!quota.CanProcess(usage with { ProcessedFileCount = usage.ProcessedFileCount + _running }))
            {
                return FileProcessingResult.Failed(
                    request,
                    $"Free版の1日の処理上限（{DailyQuotaService.FreeDailyFileLimit}件）に達しました。明日以降に再度お試しください。",
                    0);
            }
            _running++;
        }

        FileProcessingResult? result = null;
        try
        {
            result = await inner.ProcessAsync(request, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            lock (_gate)
            {
                _running--;
                if (result?.Status == ProcessingStatus.Succeeded)
                {
                    var usage = LoadToday();
                    store.Save(usage with
                    {
                        ProcessedFileCount = usage.ProcessedFileCount + 1,
                        ProcessedBytes = usage.ProcessedBytes + (result.OutputBytes ?? 0)
                    });
                }
            }
        }
    }

    private DailyUsageState LoadToday()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        return quota.Normalize(store.Load(today), today);
    }
}

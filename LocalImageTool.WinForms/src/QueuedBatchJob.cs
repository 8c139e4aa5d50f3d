/*
 * Holds one queued batch: selected file rows, their processing requests, and CSV report settings,
 * identified by Id.
 */
using LocalImageTool.Core.Processing;

namespace LocalImageTool.WinForms;

internal sealed record QueuedBatchJob(
    Guid Id,
    string DisplayName,
    IReadOnlyList<SelectedFileRow> Rows,
    IReadOnlyList<ProcessingFileRequest> Requests,
    bool CreateCsvReport,
    string ReportDirectory)
{
    /// <summary>
    /// Formatting the job as text, as a WinForms list does by default, shows only DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}

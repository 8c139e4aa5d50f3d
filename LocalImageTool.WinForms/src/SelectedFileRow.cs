/*
 * Holds one file-list row: fixed facts about the source, taken when the row is made, and settable
 * estimate and run fields that the label properties turn into display text.
 */
using LocalImageTool.Core.Processing;

namespace LocalImageTool.WinForms;

/// <summary>
/// One row of the file list: the source, its estimate, and the last run's outcome.
/// </summary>
internal sealed class SelectedFileRow(string fullPath, ProcessingFileKind kind, string? importRoot, string relativeOutputDirectory)
{
    public string FullPath { get; } = fullPath;

    public ProcessingFileKind Kind { get; } = kind;

    /// <summary>
    /// The folder a folder import started from; null for files added one by one.
    /// </summary>
    public string? ImportRoot { get; } = importRoot;

    public string RelativeOutputDirectory { get; } = relativeOutputDirectory;

    public string Name { get; } = Path.GetFileName(fullPath);

    public string TypeLabel => Kind == ProcessingFileKind.Image ? "画像" : "名前変更のみ";

    /// <summary>
    /// The size is read once, when the row is made, so later changes to the file don't show here.
    /// </summary>
    public string SizeLabel { get; } = FormatBytes(new FileInfo(fullPath).Length);

    /// <summary>
    /// The checks run in order: estimating first, then an estimate error, then a size marked (未達)
    /// when its target was missed, and otherwise blank.
    /// </summary>
    public string EstimatedSizeLabel => IsEstimating
        ? "推定中…"
        : !string.IsNullOrWhiteSpace(EstimateError)
            ? "推定失敗"
            : EstimatedSize is { } bytes
                ? FormatBytes(bytes) + (EstimateTargetMet ? string.Empty : " (未達)")
                : string.Empty;

    public string OutputName { get; set; } = Path.GetFileName(fullPath);

    public string Status { get; set; } = "待機中";

    public string Error { get; set; } = string.Empty;

    public string EstimateError { get; set; } = string.Empty;

    public long? EstimatedSize { get; set; }

    public int? EstimatedQuality { get; set; }

    public bool EstimateTargetMet { get; set; }

    public bool IsEstimating { get; set; }

    public ProcessingFileRequest? LastRequest { get; set; }

    public FileProcessingResult? LastResult { get; set; }

    public string? OutputPath { get; set; }

    public string? RequestedOutputName { get; set; }

    public bool WasFileNameShortened { get; set; }

    /// <summary>
    /// Below 1,048,576 bytes the value shows as whole KB, so 1,048,575 reads as 1,024 KB; from
    /// there on it shows MB with one decimal, so 1,572,864 gives 1.5 MB.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes < 1_048_576
        ? $"{bytes / 1024d:N0} KB"
        : $"{bytes / 1024d / 1024d:N1} MB";
}

using System.Globalization;
using System.Text;
using LocalImageTool.Core.Naming;

namespace LocalImageTool.Core.Processing;

public static class CsvBatchReportWriter
{
    /// <summary>
    /// Writes one CSV (UTF-8 with BOM, so spreadsheet apps read the Japanese text) beside the
    /// outputs and returns its path; an existing report is never overwritten.
    /// </summary>
    public static string Write(string directory, BatchProcessingResult result, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(result);
        Directory.CreateDirectory(directory);
        var builder = new StringBuilder();
        builder.Append("元ファイル,状態,出力先,出力バイト数,画質,目標容量達成,エラー\r\n");
        foreach (var file in result.Files)
        {
            string?[] fields =
            [
                file.Request.SourcePath,
                file.Status.ToString(),
                file.OutputPath,
                file.OutputBytes?.ToString(CultureInfo.InvariantCulture),
                file.EffectiveQuality?.ToString(CultureInfo.InvariantCulture),
                file.TargetCapacityMet ? "はい" : "いいえ",
                file.ErrorMessage
            ];
            builder.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
        }

        var names = new UniqueFileNameGenerator(Directory.EnumerateFiles(directory).Select(Path.GetFileName).OfType<string>(), 255);
        var path = Path.Combine(directory, names.Generate($"LocalImageTool_Report_{now:yyyyMMdd_HHmmss}.csv"));
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
        {
            writer.Write(builder.ToString());
        }
        return path;
    }

    private static string Quote(string? value)
    {
        value ??= string.Empty;
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}

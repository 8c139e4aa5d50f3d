/*
 * Moves finished temporary files into one output folder under names that never replace an existing
 * file. The constructor creates the folder and clears stale temporaries. It then seeds two name
 * generators with the folder's current file names: one capped at 255 characters, one capped by
 * what fits the full-path limit. Each commit asks both generators for a name and moves the file to
 * the length-limited name. It retries with a new candidate when another process has taken that
 * name first.
 */
using LocalImageTool.Core.Naming;

namespace LocalImageTool.Core.Processing;

/// <summary>
/// 一つの出力先フォルダで、既存ファイルを上書きせずに一意な出力名で確定するセッション。
/// </summary>
public sealed class SafeOutputDirectorySession
{
    private readonly UniqueFileNameGenerator _unconstrainedNames;
    /// <summary>
    /// Only this generator's names are used on disk; the other exists to tell whether shortening
    /// happened.
    /// </summary>
    private readonly UniqueFileNameGenerator _constrainedNames;
    /// <summary>
    /// Serializes commits within this instance; clashes with other processes are handled by the
    /// retry loop instead.
    /// </summary>
    private readonly object _gate = new();

    public SafeOutputDirectorySession(string outputDirectory, int maximumFullPathLength = 259)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        OutputDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(OutputDirectory);
        SafeOutputFile.CleanupStaleTemporaryFiles(OutputDirectory);
        var existing = Directory.EnumerateFiles(OutputDirectory).Select(Path.GetFileName).OfType<string>().ToArray();
        var allowedNameLength = SafeOutputFile.GetMaximumFileNameLength(OutputDirectory, maximumFullPathLength);
        _unconstrainedNames = new(existing, maximumFileNameLength: 255);
        _constrainedNames = new(existing, maximumFileNameLength: allowedNameLength);
    }

    public string OutputDirectory { get; }

    public OutputCommitResult CommitWithoutOverwriteDetailed(string temporaryPath, string desiredFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(desiredFileName);
        lock (_gate)
        {
            // After 1000 clashing candidates the loop gives up and the IOException below is
            // thrown.
            for (var attempt = 0; attempt < 1000; attempt++)
            {
                var unconstrainedName = _unconstrainedNames.Generate(desiredFileName);
                var finalName = _constrainedNames.Generate(desiredFileName);
                var finalPath = Path.Combine(OutputDirectory, finalName);
                try
                {
                    // With overwrite off, the move fails if the target exists, and only a failure
                    // where both files still exist is retried; any other IOException propagates.
                    File.Move(temporaryPath, finalPath, overwrite: false);
                    return new OutputCommitResult(
                        finalPath,
                        RequestedFileName: desiredFileName,
                        FinalFileName: finalName,
                        FileNameShortened: finalName.Length < unconstrainedName.Length);
                }
                catch (IOException) when (File.Exists(finalPath) && File.Exists(temporaryPath))
                {
                    // 他プロセスが先に同名を確保したため、次の候補名へ進みます。
                }
            }
        }
        throw new IOException("競合しない出力ファイル名を確保できませんでした。");
    }
}

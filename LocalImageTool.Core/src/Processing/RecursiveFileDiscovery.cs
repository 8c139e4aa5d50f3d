/*
 * Walks a directory tree and collects every file whose extension is in the allowed set, recording
 * each file's full path and its directory relative to the root. It uses an explicit stack of
 * directories rather than recursion. It skips excluded subtrees and reparse points. Directories
 * that cannot be read contribute nothing instead of aborting the walk. The result is sorted by
 * full path, ignoring case.
 */
namespace LocalImageTool.Core.Processing;

public static class RecursiveFileDiscovery
{
    public static IReadOnlyList<DiscoveredFile> Discover(
        string rootDirectory,
        ISet<string> allowedExtensions,
        IEnumerable<string>? excludedDirectories = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentNullException.ThrowIfNull(allowedExtensions);

        var root = NormalizeDirectory(rootDirectory);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("入力フォルダが見つかりません: " + root);
        }

        // Excluded paths are normalized the same way as the root, and blank entries are dropped,
        // so prefix comparisons line up.
        var excluded = (excludedDirectories ?? [])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizeDirectory)
            .ToArray();
        var pending = new Stack<string>();
        var discovered = new List<DiscoveredFile>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            // The check runs when a directory is popped, so excluding the root itself yields an
            // empty list.
            if (excluded.Any(excludedDirectory => IsSameOrDescendant(directory, excludedDirectory)))
            {
                continue;
            }

            foreach (var file in EnumerateFilesSafely(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Path.GetExtension includes the leading dot, for example ".jpg", and case
                // matching depends on the comparer of the supplied set.
                if (!allowedExtensions.Contains(Path.GetExtension(file)))
                {
                    continue;
                }

                // For root C:\in and file C:\in\x\y\a.jpg, this gives x\y\a.jpg, and
                // GetDirectoryName below reduces it to x\y; a file directly in the root gets an
                // empty string.
                var relativeDirectory = Path.GetRelativePath(root, file);
                discovered.Add(new DiscoveredFile(Path.GetFullPath(file), Path.GetDirectoryName(relativeDirectory) ?? string.Empty));
            }

            // Children are pushed in descending order so they pop in ascending order, though the
            // final sort fixes the order regardless.
            foreach (var child in EnumerateDirectoriesSafely(directory).OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsReparsePoint(child))
                {
                    pending.Push(child);
                }
            }
        }

        discovered.Sort((left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.FullPath, right.FullPath));
        return discovered;
    }

    private static IEnumerable<string> EnumerateFilesSafely(string directory)
    {
        try
        {
            // ToArray forces the enumeration inside the try, so access errors raised while
            // iterating are caught here too.
            return Directory.EnumerateFiles(directory).ToArray();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    private static IEnumerable<string> EnumerateDirectoriesSafely(string directory)
    {
        try
        {
            return Directory.EnumerateDirectories(directory).ToArray();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    private static bool IsReparsePoint(string directory)
    {
        try
        {
            return (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A directory whose attributes cannot be read is treated as a reparse point, so the
            // walk does not descend into it.
            return true;
        }
    }

    private static bool IsSameOrDescendant(string path, string parent)
    {
        if (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The trailing separator keeps C:\ab from counting as inside C:\a.
        var parentWithSeparator = parent.EndsWith(Path.DirectorySeparatorChar)
            ? parent
            : parent + Path.DirectorySeparatorChar;
        return path.StartsWith(parentWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimming the trailing separator makes C:\in\ and C:\in compare equal.
    /// </summary>
    private static string NormalizeDirectory(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

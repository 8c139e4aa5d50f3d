using System.Runtime.InteropServices;
using LocalImageTool.Core.Licensing;

namespace LocalImageTool.Core.Processing;

public static class OutputDirectoryResolver
{
    private const string DefaultFolderName = "LocalImageTool_Output";

    /// <summary>
    /// The chosen folder, or LocalImageTool_Output beside the source.
    /// </summary>
    public static string Resolve(string sourcePath, string? outputDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        return string.IsNullOrWhiteSpace(outputDirectory)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sourcePath))!, DefaultFolderName)
            : outputDirectory!;
    }
}

public static class SafeOutputFile
{
    private const string TemporaryPrefix = ".lit-";
    private const string TemporaryExtension = ".tmp";

    /// <summary>
    /// Temporary files older than this belong to no running session.
    /// </summary>
    private static readonly TimeSpan StaleAge = TimeSpan.FromHours(1);

    public static string CreateTemporaryPath(string directory)
        => Path.Combine(directory, $"{TemporaryPrefix}{Guid.NewGuid():N}{TemporaryExtension}");

    public static void DeleteIfExists(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Removes only this tool's own temporary files that were left behind; other files are never
    /// touched.
    /// </summary>
    public static void CleanupStaleTemporaryFiles(string directory)
    {
        foreach (var path in Directory.EnumerateFiles(directory, TemporaryPrefix + "*" + TemporaryExtension))
        {
            try
            {
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > StaleAge)
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The longest file name that keeps the directory plus separator plus name within
    /// maximumFullPathLength, at most 255.
    /// </summary>
    public static int GetMaximumFileNameLength(string directory, int maximumFullPathLength)
    {
        var available = maximumFullPathLength - Path.GetFullPath(directory).Length - 1;
        if (available < 16)
        {
            throw new PathTooLongException("保存先フォルダのパスが長すぎます。短いパスのフォルダを選択してください。");
        }
        return Math.Min(255, available);
    }
}

public static class TimestampPolicy
{
    /// <summary>
    /// Paid editions keep the source's last write time on the output; the creation time is always
    /// kept.
    /// </summary>
    public static bool PreserveLastWriteTime(ProductEdition edition) => edition != ProductEdition.Free;
}

public static class FreeOperationPolicy
{
    /// <summary>
    /// The quality MainForm sends when the format operation is not chosen.
    /// </summary>
    private const int UnchangedQuality = 85;

    /// <summary>
    /// Free allows one operation per request: format, quality or capacity; resize; or metadata.
    /// </summary>
    public static string? Validate(ProcessingFileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Edition != ProductEdition.Free)
        {
            return null;
        }

        var format = request.OutputFormat != ImageOutputFormat.KeepOriginal
            || request.Capacity is { Mode: not ImageCapacityMode.Disabled }
            || request.JpegQuality != UnchangedQuality
            || request.WebPQuality != UnchangedQuality;
        var resize = request.Resize is { Mode: not ImageResizeMode.KeepOriginal };
        var metadata = request.MetadataRemoval != ImageMetadataRemoval.None;
        return (format ? 1 : 0) + (resize ? 1 : 0) + (metadata ? 1 : 0) > 1
            ? "Free版では1回の処理で選べる操作は1つです。形式・画質、サイズ変更、メタデータ削除のいずれか1つを選んでください。"
            : null;
    }
}

public static class SystemMemoryInfo
{
    public static SystemMemorySnapshot GetCurrent()
    {
        try
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ReadWindows() : ReadProcMeminfo();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            return new SystemMemorySnapshot(0, 0);
        }
    }

    private static SystemMemorySnapshot ReadWindows()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status)
            ? new SystemMemorySnapshot((long)status.TotalPhysical, (long)status.AvailablePhysical)
            : new SystemMemorySnapshot(0, 0);
    }

    /// <summary>
    /// /proc/meminfo gives kB figures; a missing line leaves that figure unknown.
    /// </summary>
    private static SystemMemorySnapshot ReadProcMeminfo()
    {
        long Read(string[] lines, string key)
        {
            var line = lines.FirstOrDefault(candidate => candidate.StartsWith(key + ":", StringComparison.Ordinal));
            return line is null ? 0 : long.Parse(line.Substring(key.Length + 1).Trim().Split(' ')[0]) * 1024;
        }

        var lines = File.ReadAllLines("/proc/meminfo");
        return new SystemMemorySnapshot(Read(lines, "MemTotal"), Read(lines, "MemAvailable"));
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}

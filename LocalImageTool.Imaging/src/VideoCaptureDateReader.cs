/*
 * Finds a video's capture time. For files with an ISO base media extension it walks the box tree
 * to the movie header (mvhd); for AVI files it searches the first mebibyte for an IDIT chunk;
 * other extensions get no embedded lookup. When no embedded time is found, or an I/O or access
 * error occurs, the file's creation time is used instead, and the result records which source
 * supplied the value.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace LocalImageTool.Imaging;

public static partial class VideoCaptureDateReader
{
    /// <summary>
    /// mvhd creation times count seconds from this UTC origin, not from the Unix epoch.
    /// </summary>
    private static readonly DateTimeOffset QuickTimeEpoch = new(1904, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly HashSet<string> IsoBaseMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mov",
        ".m4v",
        ".3gp"
    };

    /// <summary>
    /// A truncated file makes ReadExactly throw EndOfStreamException, which derives from
    /// IOException, so it also falls back to the creation time instead of failing.
    /// </summary>
    public static VideoCaptureDateResult Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        DateTime? embedded = null;
        var extension = Path.GetExtension(path);
        try
        {
            if (IsoBaseMediaExtensions.Contains(extension))
            {
                embedded = ReadIsoBaseMediaCreationTime(path);
            }
            else if (extension.Equals(".avi", StringComparison.OrdinalIgnoreCase))
            {
                embedded = ReadAviIditTime(path);
            }
        }
        catch (IOException)
        {
            embedded = null;
        }
        catch (UnauthorizedAccessException)
        {
            embedded = null;
        }

        return embedded.HasValue
            ? new VideoCaptureDateResult(embedded.Value, HasEmbeddedDate: true, Source: "embedded")
            : new VideoCaptureDateResult(File.GetCreationTime(path), HasEmbeddedDate: false, Source: "file-creation-time");
    }

    private static DateTime? ReadIsoBaseMediaCreationTime(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return FindMovieHeader(stream, 0, stream.Length, 0);
    }

    /// <summary>
    /// Scans sibling boxes in the byte range from start to end and descends into container boxes,
    /// stopping at eight levels of nesting. A box whose size is malformed ends the search at that
    /// level with null rather than being skipped.
    /// </summary>
    private static DateTime? FindMovieHeader(Stream stream, long start, long end, int depth)
    {
        if (depth > 8 || start < 0 || end > stream.Length || start >= end)
        {
            return null;
        }

        stream.Position = start;
        Span<byte> header = stackalloc byte[16];
        while (stream.Position + 8 <= end)
        {
            var boxStart = stream.Position;
            stream.ReadExactly(header[..8]);
            var rawSize = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
            var type = Encoding.ASCII.GetString(header.Slice(4, 4));
            var headerSize = 8;
            long size;
            // A 32-bit size of 1 means a 64-bit size follows. For example, an extended value of
            // 0x100000000 gives size 4294967296 and a 16-byte header.
            if (rawSize == 1)
            {
                if (stream.Position + 8 > end)
                {
                    return null;
                }

                stream.ReadExactly(header[..8]);
                var extended = BinaryPrimitives.ReadUInt64BigEndian(header[..8]);
                if (extended > long.MaxValue)
                {
                    return null;
                }

                size = (long)extended;
                headerSize = 16;
            }
            else
            {
                // A size of 0 means the box runs to the end of the enclosing range.
                size = rawSize == 0 ? end - boxStart : rawSize;
            }

            // Because size is at least the header size, each pass moves the position forward, so
            // the loop cannot spin on one box.
            if (size < headerSize || boxStart + size > end)
            {
                return null;
            }

            var contentStart = boxStart + headerSize;
            var boxEnd = boxStart + size;
            if (type == "mvhd")
            {
                return ReadMovieHeaderTime(stream, contentStart, boxEnd);
            }

            // mvhd normally sits directly in moov; the other listed containers are searched too in
            // case it appears deeper.
            if (type is "moov" or "trak" or "mdia" or "minf" or "stbl")
            {
                var nestedResult = FindMovieHeader(stream, contentStart, boxEnd, depth + 1);
                if (nestedResult.HasValue)
                {
                    return nestedResult;
                }
            }

            // Seeking to the box end is needed because the header reads or a nested search may
            // have left the position elsewhere.
            stream.Position = boxEnd;
        }

        return null;
    }

    /// <summary>
    /// mvhd is a full box: one version byte and three flag bytes, then the creation time, 32-bit
    /// in version 0 and 64-bit in version 1. Zero means the time was never set.
    /// </summary>
    private static DateTime? ReadMovieHeaderTime(Stream stream, long contentStart, long boxEnd)
    {
        Span<byte> buffer = stackalloc byte[8];
        if (contentStart + 4 > boxEnd)
        {
            return null;
        }

        stream.Position = contentStart;
        stream.ReadExactly(buffer[..4]);
        // Only the version byte is checked; the flags are ignored.
        var timeSize = buffer[0] switch
        {
            0 => 4,
            1 => 8,
            _ => 0
        };
        if (timeSize == 0 || contentStart + 4 + timeSize > boxEnd)
        {
            return null;
        }

        stream.ReadExactly(buffer[..timeSize]);
        // For version 0, ReadUInt32BigEndian reads the first four buffer bytes. For example, a
        // value of 3600 gives one hour after the epoch, which is then converted to local time.
        var seconds = timeSize == 8
            ? BinaryPrimitives.ReadUInt64BigEndian(buffer)
            : BinaryPrimitives.ReadUInt32BigEndian(buffer);
        // The upper bound keeps AddSeconds from overflowing.
        return seconds == 0 || seconds > (ulong)(DateTimeOffset.MaxValue - QuickTimeEpoch).TotalSeconds
            ? null
            : QuickTimeEpoch.AddSeconds(seconds).LocalDateTime;
    }

    private static DateTime? ReadAviIditTime(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Reading stops at 1 MiB, so an IDIT chunk beyond that is not found; smaller files are
        // read whole.
        var bytes = new byte[Math.Min(stream.Length, 1024 * 1024)];
        stream.ReadExactly(bytes);
        ReadOnlySpan<byte> marker = "IDIT"u8;
        var index = bytes.AsSpan().IndexOf(marker);
        // The marker must be followed by a four-byte size field.
        if (index < 0 || index + 8 > bytes.Length)
        {
            return null;
        }

        // RIFF chunk sizes are little-endian, and payloads over 128 bytes are rejected.
        var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(index + 4, 4));
        if (size == 0 || size > 128 || index + 8 + size > bytes.Length)
        {
            return null;
        }

        // Trailing NULs and spaces are removed before parsing.
        var text = Encoding.ASCII.GetString(bytes, index + 8, (int)size).TrimEnd('\0', ' ');
        string[] formats = ["ddd MMM dd HH:mm:ss yyyy", "yyyy-MM-dd HH:mm:ss"];
        // Both formats have no zone, so the parsed value has DateTimeKind.Unspecified.
        return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
            ? date
            : null;
    }
}

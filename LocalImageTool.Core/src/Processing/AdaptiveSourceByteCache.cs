namespace LocalImageTool.Core.Processing;

/// <summary>
/// Keeps source files' bytes in memory within a byte budget, evicting the least recently used,
/// so an estimate and the run that follows read each file from disk once. An entry serves only while
/// the file's length and last-write time are what they were when it was read.
/// </summary>
public sealed class AdaptiveSourceByteCache : IDisposable
{
    private readonly object _gate = new();
    private readonly LinkedList<(string Path, byte[] Bytes, long Length, DateTime LastWriteTimeUtc)> _entries = new();
    private readonly Dictionary<string, LinkedListNode<(string Path, byte[] Bytes, long Length, DateTime LastWriteTimeUtc)>> _index = new(StringComparer.OrdinalIgnoreCase);
    private long _budgetBytes;
    private long _maximumFileBytes;
    private long _cachedBytes;

    /// <summary>
    /// A budget of 0 turns the cache off and drops what it holds.
    /// </summary>
    public void Configure(long budgetBytes, long maximumFileBytes)
    {
        lock (_gate)
        {
            _budgetBytes = Math.Max(0, budgetBytes);
            _maximumFileBytes = Math.Max(0, maximumFileBytes);
            Evict();
        }
    }

    /// <summary>
    /// Returns null when the cache is off or the file is larger than one entry may be.
    /// </summary>
    public async Task<byte[]?> GetOrLoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        long limit;
        lock (_gate)
        {
            if (_index.TryGetValue(fullPath, out var node))
            {
                _entries.Remove(node);
                if (node.Value.Length == file.Length && node.Value.LastWriteTimeUtc == file.LastWriteTimeUtc)
                {
                    _entries.AddFirst(node);
                    return node.Value.Bytes;
                }
                _index.Remove(fullPath);
                _cachedBytes -= node.Value.Bytes.LongLength;
            }
            limit = Math.Min(_budgetBytes, _maximumFileBytes);
        }

        if (limit <= 0 || file.Length > limit)
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (!_index.ContainsKey(fullPath) && bytes.LongLength <= Math.Min(_budgetBytes, _maximumFileBytes))
            {
                _index[fullPath] = _entries.AddFirst((fullPath, bytes, file.Length, file.LastWriteTimeUtc));
                _cachedBytes += bytes.LongLength;
                Evict();
            }
        }
        return bytes;
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _index.Clear();
            _cachedBytes = 0;
        }
    }

    public void Dispose() => Clear();

    private void Evict()
    {
        while (_entries.Last is { } oldest && (_cachedBytes > _budgetBytes || oldest.Value.Bytes.LongLength > _maximumFileBytes))
        {
            _entries.RemoveLast();
            _index.Remove(oldest.Value.Path);
            _cachedBytes -= oldest.Value.Bytes.LongLength;
        }
    }
}

/// <summary>
/// Fills an image request's CachedSourceBytes from the shared cache before handing it on.
/// </summary>
public sealed class SharedSourceCachePipeline(IFileProcessingPipeline inner, AdaptiveSourceByteCache cache) : IFileProcessingPipeline
{
    public async Task<FileProcessingResult> ProcessAsync(ProcessingFileRequest request, CancellationToken cancellationToken = default)
    {
        if (request.Kind == ProcessingFileKind.Image && request.CachedSourceBytes is null)
        {
            try
            {
                var bytes = await cache.GetOrLoadAsync(request.SourcePath, cancellationToken).ConfigureAwait(false);
                if (bytes is not null)
                {
                    request = request with { CachedSourceBytes = bytes };
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The inner pipeline reads the file itself and reports the error.
            }
        }

        return await inner.ProcessAsync(request, cancellationToken).ConfigureAwait(false);
    }
}

/*
 * Unit tests for the core processing, naming, settings, usage and caching code. Fake pipelines
 * replace real image work: RecordingPipeline wraps a delegate and records the highest number of
 * calls running at once, and MemoryUsageStore keeps usage state in a field. File-based tests work
 * inside a TempFolder that is disposed at the end of each test.
 */
using System.Text;
using LocalImageTool.Core.Licensing;
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;
using LocalImageTool.Core.Settings;
using LocalImageTool.Core.Usage;

namespace LocalImageTool.Tests;

public sealed class CoreProcessingTests
{
    /// <summary>
    /// Builds a Pro-edition image request whose output name is the source's file name; tests vary
    /// it with `with`.
    /// </summary>
    internal static ProcessingFileRequest Request(string path, ProcessingFileKind kind = ProcessingFileKind.Image, ProductEdition edition = ProductEdition.Pro)
        => new(path, kind, null, Path.GetFileName(path), edition, 85, ImageOutputFormat.KeepOriginal, 85, null, ImageMetadataRemoval.None, null);

    /// <summary>
    /// Runs the given delegate and records the highest number of calls in flight at once.
    /// </summary>
    private sealed class RecordingPipeline(Func<ProcessingFileRequest, CancellationToken, Task<FileProcessingResult>> process) : IFileProcessingPipeline
    {
        public int Running;
        public int MostRunning;

        public async Task<FileProcessingResult> ProcessAsync(ProcessingFileRequest request, CancellationToken cancellationToken = default)
        {
            var running = Interlocked.Increment(ref Running);
            // Taking the maximum is a read followed by a write, so it runs under a lock, while the
            // counter itself uses Interlocked.
            lock (this) MostRunning = Math.Max(MostRunning, running);
            try
            {
                return await process(request, cancellationToken);
            }
            finally
            {
                Interlocked.Decrement(ref Running);
            }
        }
    }

    /// <summary>
    /// Reports 10 output bytes by default, which is why eight successes total 80.
    /// </summary>
    private static FileProcessingResult Succeeded(ProcessingFileRequest request, long bytes = 10)
        => new(request, ProcessingStatus.Succeeded, request.SourcePath, 1, null, bytes, null, false, null, true, null, null, false);

    [Fact]
    public async Task BatchRunsAtMostTheParallelLimitAndOneAtATimeWithoutTheFlag()
    {
        var requests = Enumerable.Range(0, 8).Select(index => Request($"/x/{index}.jpg")).ToArray();
        var pipeline = new RecordingPipeline(async (request, token) => { await Task.Delay(30, token); return Succeeded(request); });

        // Eight 30 ms files with a limit of 3 and the flag set must reach exactly three at once,
        // and the results keep the request order.
        var parallel = await new BatchProcessor(pipeline).RunAsync(requests, null, CancellationToken.None, 3, true);
        Assert.Equal(3, pipeline.MostRunning);
        Assert.Equal(8, parallel.SucceededCount);
        Assert.Equal(80, parallel.TotalOutputBytes);
        Assert.Equal(requests, parallel.Files.Select(file => file.Request));

        // The same pipeline is reused, so its peak is reset before the second run.
        pipeline.MostRunning = 0;
        // With the flag off, the limit of 3 is ignored and files run one at a time.
        await new BatchProcessor(pipeline).RunAsync(requests, null, CancellationToken.None, 3, false);
        Assert.Equal(1, pipeline.MostRunning);
    }

    [Fact]
    public async Task CanceledBatchStopsStartingFilesAndMarksTheRestCanceled()
    {
        using var cancellation = new CancellationTokenSource();
        var requests = Enumerable.Range(0, 5).Select(index => Request($"/x/{index}.jpg")).ToArray();
        var started = 0;
        var pipeline = new RecordingPipeline((request, token) =>
        {
            // Cancellation fires inside the second call, yet that call still returns and its
            // Failed result is kept; the three files after it never start.
            if (Interlocked.Increment(ref started) == 2)
            {
                cancellation.Cancel();
            }
            return Task.FromResult(request.SourcePath.EndsWith("0.jpg") ? Succeeded(request) : FileProcessingResult.Failed(request, "x", 1));
        });
        var reports = new List<ProcessingProgress>();

        var result = await new BatchProcessor(pipeline).RunAsync(requests, new SynchronousProgress(reports.Add), cancellation.Token, 1, false);

        Assert.True(result.WasCanceled);
        Assert.Equal(2, started);
        Assert.Equal([ProcessingStatus.Succeeded, ProcessingStatus.Failed, ProcessingStatus.Canceled, ProcessingStatus.Canceled, ProcessingStatus.Canceled],
            result.Files.Select(file => file.Status));
        // Progress is reported only for the two files that ran, with completed counts of 1 and
        // then 2.
        Assert.Equal([1, 2], reports.Select(report => report.CompletedCount));
    }

    private sealed class SynchronousProgress(Action<ProcessingProgress> report) : IProgress<ProcessingProgress>
    {
        public void Report(ProcessingProgress value) => report(value);
    }

    [Fact]
    public async Task AttemptRunnerRetriesAfterAnErrorAndKeepsIt()
    {
        // Attempt 1 throws and attempt 2 succeeds; the result still carries the first attempt's
        // error.
        var result = await ProcessingAttemptRunner.RunAsync(
            (number, _) => number == 1 ? throw new IOException("busy") : Task.FromResult(true), 2, CancellationToken.None);
        Assert.True(result.Succeeded);
        Assert.Equal(2, result.Attempts);
        Assert.Equal("busy", result.LastError?.Message);

        // A body that only returns false uses both attempts and ends unsuccessful.
        var failed = await ProcessingAttemptRunner.RunAsync((_, _) => Task.FromResult(false), 2, CancellationToken.None);
        Assert.False(failed.Succeeded);
        Assert.Equal(2, failed.Attempts);
    }

    private sealed class MemoryUsageStore : IDailyUsageStore
    {
        public DailyUsageState? State;

        /// <summary>
        /// An unset state reads as nothing processed on the asked day.
        /// </summary>
        public DailyUsageState Load(DateOnly today) => State ?? new DailyUsageState(today, 0, 0);

        public void Save(DailyUsageState state) => State = state;
    }

    [Fact]
    public async Task FreeDailyLimitRefusesFilesOnceUsedUpAndANewDayStartsAtZero()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Starting one short of the limit, at 19 of 20, lets exactly one more file through.
        var store = new MemoryUsageStore { State = new DailyUsageState(today, DailyQuotaService.FreeDailyFileLimit - 1, 0) };
        var inner = new RecordingPipeline((request, _) => Task.FromResult(Succeeded(request)));
        var pipeline = new QuotaEnforcedPipeline(inner, new DailyQuotaService(ProductEdition.Free), store);

        Assert.Equal(ProcessingStatus.Succeeded, (await pipeline.ProcessAsync(Request("/x/a.jpg"))).Status);
        var refused = await pipeline.ProcessAsync(Request("/x/b.jpg"));
        Assert.Equal(ProcessingStatus.Failed, refused.Status);
        Assert.Contains("上限", refused.ErrorMessage);
        // The refused file is not counted, so the store stays at the limit.
        Assert.Equal(DailyQuotaService.FreeDailyFileLimit, store.State!.ProcessedFileCount);

        // A state dated yesterday is normalized to zero, so the next success leaves one file and
        // 10 bytes for today.
        store.State = store.State with { Date = today.AddDays(-1) };
        Assert.Equal(ProcessingStatus.Succeeded, (await pipeline.ProcessAsync(Request("/x/c.jpg"))).Status);
        Assert.Equal(new DailyUsageState(today, 1, 10), store.State);

        // A paid edition passes even at 10,000 files.
        var paid = new QuotaEnforcedPipeline(inner, new DailyQuotaService(ProductEdition.Standard),
            new MemoryUsageStore { State = new DailyUsageState(today, 10_000, 0) });
        Assert.Equal(ProcessingStatus.Succeeded, (await paid.ProcessAsync(Request("/x/d.jpg"))).Status);
    }

    [Fact]
    public void TotalTargetTakesRenamedFilesOffAndSplitsTheRestBySourceSize()
    {
        using var folder = new TempFolder();
        var requests = new[]
        {
            Request(folder.File("a.jpg", 1000)),
            Request(folder.File("clip.mp4", 500), ProcessingFileKind.FileRename),
            Request(folder.File("b.jpg", 3000))
        };

        // The renamed file's 500 bytes come off the 2500 total, and the remaining 2000 is split by
        // source size, 1000 to 3000, giving 500 and 1500.
        var allocated = BatchCapacityAllocator.ApplyTotalTarget(requests, 2500, qualityProtection: true);

        Assert.Equal(requests.Select(request => request.SourcePath), allocated.Select(request => request.SourcePath));
        Assert.Equal(new ImageCapacityOptions(ImageCapacityMode.FileTarget, 500, 100, true), allocated[0].Capacity);
        // Rename-only requests get no capacity target.
        Assert.Null(allocated[1].Capacity);
        Assert.Equal(1500, allocated[2].Capacity!.TargetBytes);
    }

    [Fact]
    public void CsvReportHasAHeaderAndAQuotedRowPerFile()
    {
        using var folder = new TempFolder();
        var ok = Succeeded(Request("/in/a.jpg")) with { EffectiveQuality = 80, OutputPath = "/out/a.jpg" };
        // The comma in the path and the quotes in the message exercise CSV quoting.
        var failed = FileProcessingResult.Failed(Request("/in/b,c.jpg"), "読めません \"壊れ\"", 2);

        var path = CsvBatchReportWriter.Write(folder.Path, new BatchProcessingResult([ok, failed], false), new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
        var second = CsvBatchReportWriter.Write(folder.Path, new BatchProcessingResult([ok], false), new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));

        // Two reports written with the same timestamp must get different paths.
        Assert.NotEqual(path, second);
        var bytes = File.ReadAllBytes(path);
        // The file starts with a UTF-8 byte order mark, which is removed before the lines are
        // split on CRLF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Equal("/in/a.jpg,Succeeded,/out/a.jpg,10,80,はい,", lines[1]);
        // Fields holding commas or quotes are wrapped in quotes, with inner quotes doubled; the
        // failed row leaves its output, size and quality fields empty.
        Assert.Equal("\"/in/b,c.jpg\",Failed,,,,いいえ,\"読めません \"\"壊れ\"\"\"", lines[2]);
    }

    [Fact]
    public void UniqueNamesSkipExistingAndGivenNamesAndShortenTheStem()
    {
        // Photo.jpg already exists, names compare ignoring case, and whole names are held to 14
        // characters.
        var names = new UniqueFileNameGenerator(["Photo.jpg"], 14);
        Assert.Equal("photo (2).jpg", names.Generate("photo.jpg"));
        // The previous call handed out "(2)", so this one takes "(3)".
        Assert.Equal("PHOTO (3).jpg", names.Generate("PHOTO.jpg"));
        // The 18-character name has its stem cut to 10 to fit 14; the repeat also needs " (2)", so
        // its stem drops to 6.
        Assert.Equal("abcdefghij.png", names.Generate("abcdefghijklmn.png"));
        Assert.Equal("abcdef (2).png", names.Generate("abcdefghijklmn.png"));
    }

    [Fact]
    public void CommitNeverOverwritesAndReportsShortening()
    {
        using var folder = new TempFolder();
        var existing = folder.File("out/a.jpg", 3);
        var session = new SafeOutputDirectorySession(Path.GetDirectoryName(existing)!);

        var temporary = SafeOutputFile.CreateTemporaryPath(session.OutputDirectory);
        File.WriteAllText(temporary, "new");
        // The existing a.jpg keeps its 3 bytes, the new file lands as a (2).jpg, and the temporary
        // file is moved away.
        var commit = session.CommitWithoutOverwriteDetailed(temporary, "a.jpg");

        Assert.Equal("a (2).jpg", commit.FinalFileName);
        Assert.Equal("a.jpg", commit.RequestedFileName);
        Assert.False(commit.FileNameShortened);
        Assert.Equal(3, new FileInfo(existing).Length);
        Assert.Equal("new", File.ReadAllText(commit.Path));
        Assert.False(File.Exists(temporary));

        // The path limit leaves room for the directory, a separator and 20 name characters, so the
        // 44-character name is cut to 20.
        var tight = new SafeOutputDirectorySession(session.OutputDirectory, session.OutputDirectory.Length + 1 + 20);
        var longTemporary = SafeOutputFile.CreateTemporaryPath(session.OutputDirectory);
        File.WriteAllText(longTemporary, "x");
        var shortened = tight.CommitWithoutOverwriteDetailed(longTemporary, new string('n', 40) + ".jpg");
        Assert.True(shortened.FileNameShortened);
        Assert.Equal(20, shortened.FinalFileName.Length);
    }

    [Fact]
    public void DiscoveryKeepsAllowedFilesAndSkipsExcludedFolders()
    {
        using var folder = new TempFolder();
        folder.File("a.JPG");
        folder.File("notes.txt");
        folder.File("sub/b.png");
        folder.File("LocalImageTool_Output/old.jpg");
        folder.File("chosen/c.jpg");

        // One excluded folder is given with a trailing separator and one without, and both are
        // skipped, as is the .txt file; the extension match ignores case.
        var found = RecursiveFileDiscovery.Discover(folder.Path, new HashSet<string>([".jpg", ".png"], StringComparer.OrdinalIgnoreCase),
            [Path.Combine(folder.Path, "LocalImageTool_Output"), Path.Combine(folder.Path, "chosen") + Path.DirectorySeparatorChar]);

        // Files in the root get an empty relative directory.
        Assert.Equal([("a.JPG", ""), ("b.png", "sub")], found.Select(file => (Path.GetFileName(file.FullPath), file.RelativeDirectory)));
    }

    [Fact]
    public void PresetStoreRoundTripsReplacesByNameAndDeletes()
    {
        using var folder = new TempFolder();
        var store = new UserPresetStore(folder.Path);
        var preset = new SavedProcessingPreset("Web", ImageOutputFormat.WebP, 82,
            new ImageResizeOptions(ImageResizeMode.FitBox, 0, 800, 600, 100, ImageFitMode.CenterCrop, false, ImageResamplingStyle.Pixel),
            ImageMetadataRemoval.Gps | ImageMetadataRemoval.Camera, PresetCapacityMode.BatchTotal, 900, true, true,
            new PhotoNamingOptions("{yyyy}_{seq}", "none"));

        Assert.Empty(store.Load());
        store.Save(preset);
        // Saving "web" replaces "Web", and a second store instance reads the same file back.
        store.Save(preset with { Name = "web", Quality = 70 });
        Assert.Equal([preset with { Name = "web", Quality = 70 }], new UserPresetStore(folder.Path).Load());
        // 51 characters is one over the limit, and a blank name is refused too.
        Assert.Throws<ArgumentException>(() => store.Save(preset with { Name = new string('x', 51) }));
        Assert.Throws<ArgumentException>(() => store.Save(preset with { Name = " " }));
        Assert.True(store.Delete("WEB"));
        Assert.False(store.Delete("WEB"));
        Assert.Empty(store.Load());
    }

    [Fact]
    public void PhotoFileNameFillsTokensMissingValuesAndReplacesForbiddenCharacters()
    {
        var data = new PhotoNamingData("IMG_1", new DateTime(2021, 7, 4, 18, 30, 5), "f2.8", "1-250s", "400", "noflash");
        var options = new PhotoNamingOptions("{yyyy}{MM}{dd}_{HH}{mm}{ss}_{aperture}_{shutter}_{iso}_{flash}_{seq}_{original}", "x");
        // The sequence is padded to three digits, so 7 gives 007.
        Assert.Equal("20210704_183005_f2.8_1-250s_400_noflash_007_IMG_1.jpg", PhotoFileNameFormatter.Format(options, data, 7, ".jpg"));

        // Missing values take the placeholder x, and the colon, which file names don't allow,
        // becomes an underscore.
        Assert.Equal("x-x_a_b.png", PhotoFileNameFormatter.Format(new PhotoNamingOptions("{yyyy}-{iso}_a:b", "x"), new PhotoNamingData("IMG_2"), 1, ".png"));
        // Adjacent missing date tokens collapse into one placeholder, so each run of them yields a
        // single "unknown".
        Assert.Equal("unknown_unknown_003.png", PhotoFileNameFormatter.Format(new PhotoNamingOptions("{yyyy}{MM}{dd}_{HH}{mm}{ss}_{seq}", "unknown"), new PhotoNamingData("b_sky"), 3, ".png"));
        Assert.Equal("x-x.png", PhotoFileNameFormatter.Format(new PhotoNamingOptions("{yyyy}-{MM}", "x"), new PhotoNamingData("IMG_3"), 1, ".png"));
    }

    [Fact]
    public void MemoryPoliciesPickTheirTiers()
    {
        const long GiB = 1024L * 1024 * 1024;
        // The first call turns the optimization on at its top budgets; a second argument of 1 GiB,
        // or both arguments at zero, leave it off.
        var roomy = RamUsagePolicy.Resolve(16 * GiB, 8 * GiB);
        Assert.True(roomy.RamOptimizationEnabled);
        Assert.Equal(RamUsagePolicy.MaximumSourceCacheBytes, roomy.SourceCacheBudgetBytes);
        Assert.Equal(RamUsagePolicy.MaximumCachedFileBytes, roomy.MaximumCachedFileBytes);
        Assert.False(RamUsagePolicy.Resolve(16 * GiB, GiB).RamOptimizationEnabled);
        Assert.False(RamUsagePolicy.Resolve(0, 0).RamOptimizationEnabled);

        // Concurrency by case: 16 and 3 GiB give 2, 6 and 16 GiB give 3, 32 and 64 GiB give 8, and
        // 16 with 0 gives 4.
        Assert.Equal(2, ProPerformancePolicy.Resolve(16, 3 * GiB).MaxConcurrency);
        Assert.Equal(3, ProPerformancePolicy.Resolve(6, 16 * GiB).MaxConcurrency);
        Assert.Equal(8, ProPerformancePolicy.Resolve(32, 64 * GiB).MaxConcurrency);
        Assert.Equal(4, ProPerformancePolicy.Resolve(16, 0).MaxConcurrency);
        // This reads the real machine's memory, so it only checks for a positive total.
        Assert.True(SystemMemoryInfo.GetCurrent().TotalPhysicalBytes > 0);
    }

    [Fact]
    public void FreeAllowsOneOperationPerRequestAndPaidEditionsAny()
    {
        using var folder = new TempFolder();
        var request = Request(folder.File("a.jpg"), edition: ProductEdition.Free);
        var resize = new ImageResizeOptions(ImageResizeMode.LongEdge, 100, 0, 0, 100, ImageFitMode.FitInside, false, ImageResamplingStyle.Smooth);

        // Validate returns null when a request is allowed: on Free, a format change alone or a
        // resize alone passes.
        Assert.Null(FreeOperationPolicy.Validate(request with { OutputFormat = ImageOutputFormat.Png }));
        Assert.Null(FreeOperationPolicy.Validate(request with { Resize = resize }));
        // On Free, two changes together are refused, such as a quality of 60 with a resize or a
        // resize with GPS removal, but the same mix passes on Standard.
        Assert.NotNull(FreeOperationPolicy.Validate(request with { JpegQuality = 60, Resize = resize }));
        Assert.NotNull(FreeOperationPolicy.Validate(request with { Resize = resize, MetadataRemoval = ImageMetadataRemoval.Gps }));
        Assert.Null(FreeOperationPolicy.Validate(request with { Edition = ProductEdition.Standard, Resize = resize, MetadataRemoval = ImageMetadataRemoval.Gps }));
    }

    [Fact]
    public async Task SourceCacheLoadsWithinItsBudgetAndEvictsTheOldest()
    {
        using var folder = new TempFolder();
        using var cache = new AdaptiveSourceByteCache();
        var a = folder.File("a.jpg", 400);
        var b = folder.File("b.jpg", 400);
        var big = folder.File("big.jpg", 700);

        // Before Configure, the cache loads nothing.
        Assert.Null(await cache.GetOrLoadAsync(a));
        // As the assertions show, the 700-byte file is over the per-file size while three 400-byte
        // files exceed the total. Loading the third therefore drops the oldest, a, and the next
        // load of a returns a new array.
        cache.Configure(1000, 500);
        var first = await cache.GetOrLoadAsync(a);
        Assert.Same(first, await cache.GetOrLoadAsync(a));
        Assert.Null(await cache.GetOrLoadAsync(big));
        await cache.GetOrLoadAsync(b);
        await cache.GetOrLoadAsync(folder.File("c.jpg", 400));
        Assert.NotSame(first, await cache.GetOrLoadAsync(a));
    }

    [Fact]
    public async Task SourceCacheReadsAFileAgainOnceItsLengthOrWriteTimeChanges()
    {
        using var folder = new TempFolder();
        using var cache = new AdaptiveSourceByteCache();
        cache.Configure(1000, 500);
        var path = folder.File("x.png", 10);
        await cache.GetOrLoadAsync(path);

        // A change of length makes the next read return the new bytes.
        File.WriteAllBytes(path, [9, 9, 9]);
        Assert.Equal(new byte[] { 9, 9, 9 }, await cache.GetOrLoadAsync(path));

        var written = File.GetLastWriteTimeUtc(path);
        File.WriteAllBytes(path, [7, 7, 7]);
        // The same length with an earlier write time still forces a reread.
        File.SetLastWriteTimeUtc(path, written.AddSeconds(-10));
        Assert.Equal(new byte[] { 7, 7, 7 }, await cache.GetOrLoadAsync(path));
    }
}

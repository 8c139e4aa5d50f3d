/*
 * Copies or converts one local image per request into an output directory, and also estimates the
 * output size without writing any file. ProcessAsync and EstimateAsync hand the work to the thread
 * pool. Both paths check that the source exists and apply FreeOperationPolicy, then either copy
 * rename requests byte for byte, or load, orient, resize, strip metadata from and encode the
 * image. Each write goes to a temporary file in the output directory, which is checked by hash or
 * by reloading and given the source's timestamps before a per-directory session, shared across
 * calls, commits it under the desired name. For JPEG and WebP with a size target, a bisection over
 * quality looks for the highest setting whose encoding fits.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ImageMagick;
using LocalImageTool.Core.Processing;

namespace LocalImageTool.Imaging;

public sealed class LocalFileProcessingPipeline : IWorkerFileProcessingPipeline
{
    /// <summary>
    /// Lowest quality the bisection may try when the request's capacity settings turn quality
    /// protection on; with protection off the floor is 1.
    /// </summary>
    private const int ProtectedMinimumQuality = 40;

    /// <summary>
    /// Extensions accepted as image input, compared case-insensitively, so ".JPG" and ".Png" pass;
    /// anything else fails before decoding.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".webp",
        ".bmp"
    };

    /// <summary>
    /// EXIF tag names removed when the Camera flag of the metadata removal option is set, matched
    /// against the tag's string form.
    /// </summary>
    private static readonly HashSet<string> CameraExifTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "Make",
        "Model",
        "SerialNumber",
        "CameraOwnerName",
        "BodySerialNumber",
        "LensInfo",
        "LensMake",
        "LensModel",
        "LensSerialNumber",
        "MakerNote"
    };

    /// <summary>
    /// EXIF tag names removed when the Capture flag is set; the same flag also drops the embedded
    /// thumbnail in ApplyMetadataPolicy.
    /// </summary>
    private static readonly HashSet<string> CaptureExifTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "DateTime",
        "DateTimeOriginal",
        "DateTimeDigitized",
        "OffsetTime",
        "OffsetTimeOriginal",
        "OffsetTimeDigitized",
        "ExposureTime",
        "FNumber",
        "ExposureProgram",
        "PhotographicSensitivity",
        "ISOSpeedRatings",
        "SensitivityType",
        "StandardOutputSensitivity",
        "RecommendedExposureIndex",
        "ISOSpeed",
        "ShutterSpeedValue",
        "ApertureValue",
        "BrightnessValue",
        "ExposureBiasValue",
        "MaxApertureValue",
        "SubjectDistance",
        "MeteringMode",
        "LightSource",
        "Flash",
        "FocalLength",
        "SubjectArea",
        "FlashEnergy",
        "FocalPlaneXResolution",
        "FocalPlaneYResolution",
        "FocalPlaneResolutionUnit",
        "ExposureIndex",
        "SensingMethod",
        "SceneType",
        "CustomRendered",
        "ExposureMode",
        "WhiteBalance",
        "DigitalZoomRatio",
        "FocalLengthIn35mmFilm",
        "SceneCaptureType",
        "GainControl",
        "Contrast",
        "Saturation",
        "Sharpness",
        "SubjectDistanceRange"
    };

    /// <summary>
    /// One output session per full output directory path, shared by every concurrent request aimed
    /// at that directory; keys match case-insensitively, so paths differing only in letter case
    /// share a session.
    /// </summary>
    private readonly ConcurrentDictionary<string, SafeOutputDirectorySession> _outputSessions = new(
        StringComparer.OrdinalIgnoreCase);

    public LocalFileProcessingPipeline()
    {
        // Runs ImageMagick setup once the pipeline exists, before any image is decoded by this
        // instance.
        ImageMagickRuntime.EnsureInitialized();
    }

    public Task<FileProcessingResult> ProcessAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Passing the token to Task.Run as well means an already cancelled request completes as
        // cancelled without starting the worker.
        return Task.Run(
            () => ProcessInWorkerAsync(request, cancellationToken),
            cancellationToken);
    }

    public Task<ImageSizeEstimate> EstimateAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Estimation is CPU-bound decoding and encoding, so it is pushed to the thread pool as
        // processing is.
        return Task.Run(() => EstimateInWorker(request, cancellationToken), cancellationToken);
    }

    public Task<ImageSizeEstimate> EstimateInWorkerAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs the estimate on the caller's thread and wraps the finished result, for callers that
        // are already on a worker.
        return Task.FromResult(EstimateInWorker(request, cancellationToken));
    }

    /// <summary>
    /// Mirrors the conversion steps of ConvertImageAsync but encodes only into memory, so it
    /// reports the expected size, the chosen quality and whether the target is met without touching
    /// the output directory.
    /// </summary>
    private static ImageSizeEstimate EstimateInWorker(
        ProcessingFileRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(request.SourcePath))
            {
                return FailedEstimate(request, "入力ファイルが見つかりません。");
            }

            var validationError = FreeOperationPolicy.Validate(request);

            if (validationError is not null)
            {
                return FailedEstimate(request, validationError);
            }

            // A rename is a plain copy, so the estimate is simply the source length and counts as
            // meeting the target.
            if (request.Kind is ProcessingFileKind.FileRename)
            {
                return new ImageSizeEstimate(
                    request.SourcePath,
                    true,
                    new FileInfo(request.SourcePath).Length,
                    null,
                    false,
                    null,
                    true,
                    null);
            }

            if (!SupportedImageExtensions.Contains(Path.GetExtension(request.SourcePath)))
            {
                return FailedEstimate(request, "対応している画像形式ではありません。");
            }

            // The target format decides which quality range check and which capacity rules apply
            // below.
            var target = ResolveTarget(request);

            if (target.Format == MagickFormat.Jpeg &&
                request.JpegQuality is < 1 or > 100)
            {
                return FailedEstimate(request, "JPEG画質は1から100の範囲で指定してください。");
            }

            if (target.Format == MagickFormat.WebP &&
                request.WebPQuality is < 1 or > 100)
            {
                return FailedEstimate(request, "WebP画質は1から100の範囲で指定してください。");
            }

            // Fails for a capacity target on a non-lossy format or for out-of-range target values;
            // a disabled or absent capacity yields a null target.
            if (!TryResolveTargetBytes(request, target.Format, out var targetBytes, out var targetError))
            {
                return FailedEstimate(request, targetError!);
            }

            using var image = LoadSourceImage(request);
            cancellationToken.ThrowIfCancellationRequested();
            var sourceDepth = image.Depth;
            // AutoOrient rotates the pixels themselves, and resetting the tag to TopLeft stops
            // viewers from rotating the already upright output a second time.
            image.AutoOrient();
            image.Orientation = OrientationType.TopLeft;
            ApplyResize(image, request.Resize);
            ApplyMetadataPolicy(image, request.MetadataRemoval);
            PrepareForOutput(image, target.Format, sourceDepth, request);
            // Captures the source depth first because PrepareForOutput may lower it to 8 for JPEG
            // and WebP, while PNG output keeps 16 bits only when the source had more than 8.
            var estimated = EstimateEncodedImage(
                image,
                target.Format,
                request,
                targetBytes,
                cancellationToken);

            // The target counts as met when there is no target, or when the encoded length is at
            // or under it.
            return new ImageSizeEstimate(
                request.SourcePath,
                true,
                estimated.EncodedBytes,
                estimated.EffectiveQuality,
                estimated.QualityProtectionApplied,
                targetBytes,
                targetBytes is null || estimated.EncodedBytes <= targetBytes.Value,
                null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees a cancelled task and not a failed
            // estimate.
            throw;
        }
        catch (Exception exception) when (exception is MagickException or IOException or ArgumentException)
        {
            // Decoder, I/O and argument errors, including the ArgumentOutOfRangeException raised
            // by the resize checks, become a failed estimate that carries the exception message.
            return FailedEstimate(request, exception.Message);
        }
    }

    /// <summary>
    /// Builds the failure shape used by every estimate error path: not successful, no sizes or
    /// quality, target not met, plus the message.
    /// </summary>
    private static ImageSizeEstimate FailedEstimate(
        ProcessingFileRequest request,
        string message)
    {
        return new ImageSizeEstimate(
            request.SourcePath,
            false,
            null,
            null,
            false,
            null,
            false,
            message);
    }

    public async Task<FileProcessingResult> ProcessInWorkerAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken)
    {
        // The early checks return failures with an attempt count of zero, since no write attempt
        // has been made yet.
        if (!File.Exists(request.SourcePath))
        {
            return FileProcessingResult.Failed(request, "入力ファイルが見つかりません。", 0);
        }

        var validationError = FreeOperationPolicy.Validate(request);

        if (validationError is not null)
        {
            return FileProcessingResult.Failed(request, validationError, 0);
        }

        if (request.Kind is ProcessingFileKind.FileRename)
        {
            // Rename requests bypass image decoding completely, so any file type can be copied
            // this way.
            return await CopyAndVerifyAsync(request, cancellationToken).ConfigureAwait(false);
        }

        if (!SupportedImageExtensions.Contains(Path.GetExtension(request.SourcePath)))
        {
            return FileProcessingResult.Failed(
                request,
                "対応している画像形式はJPEG、PNG、WebP、BMPです。",
                0);
        }

        // Unlike the estimate path, no exceptions are caught here, so errors from ResolveTarget or
        // later steps that escape ConvertImageAsync reach the caller of ProcessAsync as a faulted
        // task.
        return await ConvertImageAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<FileProcessingResult> ConvertImageAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken)
    {
        // Quality and capacity checks run before the output session is created, so invalid
        // requests never touch the output directory.
        var target = ResolveTarget(request);

        if (target.Format == MagickFormat.Jpeg &&
            request.JpegQuality is < 1 or > 100)
        {
            return FileProcessingResult.Failed(request, "JPEG画質は1から100の範囲で指定してください。", 0);
        }

        if (target.Format == MagickFormat.WebP &&
            request.WebPQuality is < 1 or > 100)
        {
            return FileProcessingResult.Failed(request, "WebP画質は1から100の範囲で指定してください。", 0);
        }

        if (!TryResolveTargetBytes(request, target.Format, out var targetBytes, out var errorMessage))
        {
            return FileProcessingResult.Failed(request, errorMessage!, 0);
        }

        // Both captured locals are set from inside the attempt delegate: the path of the temporary
        // file that passed verification, and the encode details reported in the result.
        var outputSession = PrepareOutputSession(request);
        var outputDirectory = outputSession.OutputDirectory;
        string? verifiedTemporaryPath = null;
        EncodeResult? verifiedEncodeResult = null;

        // Each attempt writes a fresh temporary file and returns true only when the reloaded file
        // checks out; an attempt count of 2 is handed to the runner.
        var convertResult = await ProcessingAttemptRunner.RunAsync(
            (_, attemptCancellationToken) =>
            {
                // A new temporary path per attempt keeps a failed attempt's leftovers from mixing
                // with the next one.
                var temporaryPath = SafeOutputFile.CreateTemporaryPath(outputDirectory);
                var verified = false;

                try
                {
                    attemptCancellationToken.ThrowIfCancellationRequested();

                    // The decoded image is disposed before the written file is reopened, so only
                    // one full image is held at a time.
                    using (var image = LoadSourceImage(request))
                    {
                        attemptCancellationToken.ThrowIfCancellationRequested();

                        var sourceDepth = image.Depth;
                        image.AutoOrient();
                        image.Orientation = OrientationType.TopLeft;
                        ApplyResize(image, request.Resize);
                        ApplyMetadataPolicy(image, request.MetadataRemoval);
                        PrepareForOutput(image, target.Format, sourceDepth, request);
                        // The encode writes into the temporary path, possibly several times while
                        // the quality search runs; only the last write remains in the file.
                        var encodeResult = EncodeImage(
                            image,
                            temporaryPath,
                            target.Format,
                            request,
                            targetBytes,
                            attemptCancellationToken);
                        attemptCancellationToken.ThrowIfCancellationRequested();
                        verifiedEncodeResult = encodeResult;
                    }

                    attemptCancellationToken.ThrowIfCancellationRequested();
                    // Verification decodes the written file again and requires the expected format
                    // and non-zero dimensions, which catches truncated or mis-encoded output.
                    using (var verifiedImage = new MagickImage(temporaryPath))
                    {
                        verified = verifiedImage.Format == target.Format &&
                                   verifiedImage.Width > 0 &&
                                   verifiedImage.Height > 0;
                    }

                    // Timestamps are applied to the temporary file before commit, so the committed
                    // file already carries the source's creation time and, when the policy allows,
                    // its last write time.
                    if (verified)
                    {
                        ApplyTimestampsBeforeCommit(request, temporaryPath);
                        verifiedTemporaryPath = temporaryPath;
                    }

                    return Task.FromResult(verified);
                }
                finally
                {
                    // Any attempt that did not verify, including one that threw, removes its
                    // temporary file; a verified file is kept for the commit below.
                    if (!verified)
                    {
                        SafeOutputFile.DeleteIfExists(temporaryPath);
                    }
                }
            },
            attemptCount: 2,
            cancellationToken).ConfigureAwait(false);

        // The fallback message is used when the runner recorded no exception, for example when
        // every attempt returned false after reloading.
        if (!convertResult.Succeeded || verifiedTemporaryPath is null)
        {
            return FileProcessingResult.Failed(
                request,
                convertResult.LastError?.Message ?? "保存後の画像を正常に再読み込みできませんでした。",
                convertResult.Attempts);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The desired name is first given the target extension, then committed without
            // overwriting an existing file; the commit reports the requested and final names and
            // whether the name was shortened.
            var commit = outputSession.CommitWithoutOverwriteDetailed(
                verifiedTemporaryPath,
                EnsureOutputExtension(request.EffectiveDesiredFileName, target));
            // Clearing the path after a successful commit stops the finally block from deleting
            // the committed file; if the commit throws, the path stays set and the temporary file
            // is removed.
            verifiedTemporaryPath = null;
            // Size is read from the committed file, and the target check below uses this real size
            // rather than the encoder's figure.
            var outputSize = new FileInfo(commit.Path).Length;

            return new FileProcessingResult(
                request,
                ProcessingStatus.Succeeded,
                commit.Path,
                convertResult.Attempts,
                null,
                outputSize,
                verifiedEncodeResult?.EffectiveQuality,
                verifiedEncodeResult?.QualityProtectionApplied ?? false,
                targetBytes,
                targetBytes is null || outputSize <= targetBytes.Value,
                commit.RequestedFileName,
                commit.FinalFileName,
                commit.FileNameShortened);
        }
        finally
        {
            SafeOutputFile.DeleteIfExists(verifiedTemporaryPath);
        }
    }

    /// <summary>
    /// Rename path: copies the source unchanged into a temporary file, checks it by length and
    /// SHA-256, then commits it under the effective desired name with no extension change.
    /// </summary>
    private async Task<FileProcessingResult> CopyAndVerifyAsync(
        ProcessingFileRequest request,
        CancellationToken cancellationToken)
    {
        var outputSession = PrepareOutputSession(request);
        var outputDirectory = outputSession.OutputDirectory;
        string? verifiedTemporaryPath = null;
        var copyResult = await ProcessingAttemptRunner.RunAsync(
            async (_, attemptCancellationToken) =>
            {
                var temporaryPath = SafeOutputFile.CreateTemporaryPath(outputDirectory);
                var verified = false;

                try
                {
                    // The copy opens its destination with CreateNew, so it fails instead of
                    // overwriting if the temporary path already exists.
                    await CopyFileAsync(request.SourcePath, temporaryPath, attemptCancellationToken)
                        .ConfigureAwait(false);
                    // The copy is accepted only when length and content hash match the source; a
                    // mismatch returns false and the finally block deletes the copy.
                    verified = await FilesMatchAsync(
                            request.SourcePath,
                            temporaryPath,
                            attemptCancellationToken)
                        .ConfigureAwait(false);

                    if (verified)
                    {
                        ApplyTimestampsBeforeCommit(request, temporaryPath);
                        verifiedTemporaryPath = temporaryPath;
                    }

                    return verified;
                }
                finally
                {
                    if (!verified)
                    {
                        SafeOutputFile.DeleteIfExists(temporaryPath);
                    }
                }
            },
            attemptCount: 2,
            cancellationToken).ConfigureAwait(false);

        if (!copyResult.Succeeded || verifiedTemporaryPath is null)
        {
            return FileProcessingResult.Failed(
                request,
                copyResult.LastError?.Message ?? "コピー後のファイル検証に失敗しました。",
                copyResult.Attempts);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var commit = outputSession.CommitWithoutOverwriteDetailed(
                verifiedTemporaryPath,
                request.EffectiveDesiredFileName);
            // As in the conversion path, clearing the path keeps the committed file from being
            // deleted in the finally block.
            verifiedTemporaryPath = null;

            // Copy results report no size, quality or target, and always count the target as met.
            return new FileProcessingResult(
                request,
                ProcessingStatus.Succeeded,
                commit.Path,
                copyResult.Attempts,
                null,
                null,
                null,
                false,
                null,
                true,
                commit.RequestedFileName,
                commit.FinalFileName,
                commit.FileNameShortened);
        }
        finally
        {
            SafeOutputFile.DeleteIfExists(verifiedTemporaryPath);
        }
    }

    /// <summary>
    /// Decodes the source from the request's cached bytes when a non-empty buffer is present,
    /// otherwise from disk, then enforces the runtime's dimension limits.
    /// </summary>
    private static MagickImage LoadSourceImage(ProcessingFileRequest request)
    {
        MagickImage? image = null;

        try
        {
            var cachedBytes = request.CachedSourceBytes;
            image = cachedBytes is { Length: > 0 }
                ? new MagickImage(cachedBytes)
                : new MagickImage(request.SourcePath);
            ImageMagickRuntime.ValidateDimensions(image.Width, image.Height);
            return image;
        }
        catch
        {
            // Disposes a decoded image that failed the dimension check, so the native pixel memory
            // is released before the exception propagates.
            image?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resolves the request's output directory against the source path, normalises it to a full
    /// path and returns the shared session for it, creating the session on first use.
    /// </summary>
    private SafeOutputDirectorySession PrepareOutputSession(ProcessingFileRequest request)
    {
        var outputDirectory = Path.GetFullPath(OutputDirectoryResolver.Resolve(
            request.SourcePath,
            request.OutputDirectory));

        // GetOrAdd may call the factory more than once under contention, but only one session is
        // stored and returned for every caller of that directory.
        return _outputSessions.GetOrAdd(
            outputDirectory,
            directory => new SafeOutputDirectorySession(
                directory,
                259));
    }

    /// <summary>
    /// Copies the source creation time onto the temporary file every time; the last write time is
    /// copied only when the edition's timestamp policy says to keep it.
    /// </summary>
    private static void ApplyTimestampsBeforeCommit(
        ProcessingFileRequest request,
        string temporaryPath)
    {
        var sourceInfo = new FileInfo(request.SourcePath);
        File.SetCreationTimeUtc(temporaryPath, sourceInfo.CreationTimeUtc);

        if (TimestampPolicy.PreserveLastWriteTime(request.Edition))
        {
            File.SetLastWriteTimeUtc(temporaryPath, sourceInfo.LastWriteTimeUtc);
        }
    }

    /// <summary>
    /// An explicit output format maps to a fixed format and canonical extension; KeepOriginal
    /// derives both from the source extension, so ".jpeg" input still produces a ".jpg" target.
    /// </summary>
    private static OutputTarget ResolveTarget(ProcessingFileRequest request)
    {
        if (request.OutputFormat != ImageOutputFormat.KeepOriginal)
        {
            return request.OutputFormat switch
            {
                ImageOutputFormat.Jpeg => new OutputTarget(MagickFormat.Jpeg, ".jpg"),
                ImageOutputFormat.Png => new OutputTarget(MagickFormat.Png, ".png"),
                ImageOutputFormat.WebP => new OutputTarget(MagickFormat.WebP, ".webp"),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(request),
                    request.OutputFormat,
                    "対応していない出力形式です。")
            };
        }

        // The extension is lowered because the switch below compares exact strings, while the
        // supported set accepted any letter case.
        var extension = Path.GetExtension(request.SourcePath).ToLowerInvariant();

        return extension switch
        {
            ".jpg" or ".jpeg" => new OutputTarget(MagickFormat.Jpeg, ".jpg"),
            ".png" => new OutputTarget(MagickFormat.Png, ".png"),
            ".webp" => new OutputTarget(MagickFormat.WebP, ".webp"),
            ".bmp" => new OutputTarget(MagickFormat.Bmp, ".bmp"),
            _ => throw new NotSupportedException("元形式を維持できない画像形式です。")
        };
    }

    /// <summary>
    /// Converts the decoded image into a form the target encoder accepts: 8-bit sRGB for lossy
    /// formats, alpha flattened for JPEG, depth chosen for PNG, and finally the output format set.
    /// </summary>
    private static void PrepareForOutput(
        MagickImage image,
        MagickFormat format,
        uint sourceDepth,
        ProcessingFileRequest request)
    {
        if (format is MagickFormat.Jpeg or MagickFormat.WebP)
        {
            // 色空間を含めて8bit sRGBへ統一する。
            image.ColorSpace = ColorSpace.sRGB;
            image.Depth = 8;
        }

        switch (format)
        {
            case MagickFormat.Jpeg:
                // JPEG has no alpha channel. Compositing white behind the picture and then removing
                // alpha makes transparent areas white instead of leaving undefined colour.
                if (image.HasAlpha)
                {
                    using var white = new MagickImage(MagickColors.White, image.Width, image.Height);
                    image.Composite(white, CompositeOperator.DstOver);
                    image.BackgroundColor = MagickColors.White;
                    image.Alpha(AlphaOption.Remove);
                }

                image.ColorType = ColorType.TrueColor;
                image.Quality = (uint)request.JpegQuality;
                break;

            case MagickFormat.Png:
                // Keeps 16-bit PNG output only for sources deeper than 8 bits; an 8-bit source
                // stays 8-bit instead of being widened.
                image.Depth = sourceDepth > 8 ? 16u : 8u;
                break;

            case MagickFormat.WebP:
                // WebP keeps transparency when the image has alpha and is stored as plain
                // truecolour otherwise.
                image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
                image.Quality = (uint)request.WebPQuality;
                break;
        }

        // Setting the format here makes later writes to a path or stream encode in this format
        // whatever extension the temporary path has.
        image.Format = format;
    }

    /// <summary>
    /// Turns the request's capacity option into an absolute byte target, or null when no target
    /// applies, and returns false with a message for invalid settings.
    /// </summary>
    private static bool TryResolveTargetBytes(
        ProcessingFileRequest request,
        MagickFormat format,
        out long? targetBytes,
        out string? errorMessage)
    {
        targetBytes = null;
        errorMessage = null;
        var capacity = request.Capacity;

        if (capacity is null || capacity.Mode == ImageCapacityMode.Disabled)
        {
            return true;
        }

        // A size target only makes sense where quality can be lowered, so PNG and BMP output with
        // a target is rejected.
        if (format is not (MagickFormat.Jpeg or MagickFormat.WebP))
        {
            errorMessage = "目標容量はJPEGまたはWebP出力で指定してください。";
            return false;
        }

        switch (capacity.Mode)
        {
            case ImageCapacityMode.FileTarget:
                if (capacity.TargetBytes <= 0)
                {
                    errorMessage = "1枚ごとの目標容量は1バイト以上で指定してください。";
                    return false;
                }

                targetBytes = capacity.TargetBytes;
                return true;

            case ImageCapacityMode.SourceRatio:
                if (capacity.SourceSizePercentage <= 0 || capacity.SourceSizePercentage > 100)
                {
                    errorMessage = "元容量に対する出力率は0より大きく100以下で指定してください。";
                    return false;
                }

                var sourceSize = new FileInfo(request.SourcePath).Length;
                // Example: a 1,000,000-byte source at 35.5% gives floor(355,000.0) = 355,000
                // bytes; a 10-byte source at 5% gives floor(0.5) = 0, raised to the minimum target
                // of 1 byte.
                targetBytes = Math.Max(
                    1,
                    (long)Math.Floor(sourceSize * (double)(capacity.SourceSizePercentage / 100m)));
                return true;

            default:
                errorMessage = "未対応の容量指定です。";
                return false;
        }
    }

    /// <summary>
    /// Writes the final encoding to the temporary path and reports its length and quality; with a
    /// byte target it runs the quality search either in memory or by rewriting the temporary file
    /// on each trial.
    /// </summary>
    private static EncodeResult EncodeImage(
        MagickImage image,
        string temporaryPath,
        MagickFormat format,
        ProcessingFileRequest request,
        long? targetBytes,
        CancellationToken cancellationToken)
    {
        // File-based trial encoder: each call overwrites the temporary file and measures it, so
        // the file always holds the most recent trial.
        long EncodeWithQuality(int quality)
        {
            image.Quality = (uint)quality;
            image.Write(temporaryPath);
            return new FileInfo(temporaryPath).Length;
        }

        // PNG and BMP have no quality search, so they are written once as prepared.
        if (format is not (MagickFormat.Jpeg or MagickFormat.WebP))
        {
            image.Write(temporaryPath);
            return new EncodeResult(new FileInfo(temporaryPath).Length, null, false);
        }

        if (targetBytes is null)
        {
            var fixedQuality = format == MagickFormat.Jpeg
                ? request.JpegQuality
                : request.WebPQuality;
            image.Quality = (uint)fixedQuality;
            image.Write(temporaryPath);

            return new EncodeResult(
                new FileInfo(temporaryPath).Length,
                fixedQuality,
                false);
        }

        // With quality protection on, the search never drops below 40; otherwise it may go down to
        // 1.
        var minimumQuality = request.Capacity?.QualityProtection == true
            ? ProtectedMinimumQuality
            : 1;

        // 目標容量は繰り返し試行するため、条件を満たす場合はRAM上の作業領域を優先する。
        var ramSettings = RamUsagePolicy.ResolveCurrent();

        // In-memory trials are used only when the RAM policy enables them and the target is within
        // its in-memory limit, which keeps the buffer near a bounded size.
        if (ramSettings.RamOptimizationEnabled &&
            targetBytes.Value <= ramSettings.MaximumInMemoryEncodedBytes)
        {
            using var encodedStream = new MemoryStream();
            // Reuses one stream by rewinding and truncating it, so each trial measures only its
            // own encoding.
            long EncodeInMemory(int quality)
            {
                cancellationToken.ThrowIfCancellationRequested();
                encodedStream.Position = 0;
                encodedStream.SetLength(0);
                image.Quality = (uint)quality;
                image.Write(encodedStream);
                return encodedStream.Length;
            }

            var result = SearchQuality(
                EncodeInMemory,
                targetBytes.Value,
                minimumQuality,
                cancellationToken);
            // Encodes once more at the chosen quality so the stream holds exactly those bytes
            // before they are copied to the temporary file.
            var encodedBytes = EncodeInMemory(result.EffectiveQuality!.Value);
            encodedStream.Position = 0;

            // FileMode.Create replaces anything already at the temporary path, and no other handle
            // may share it while writing.
            using var destination = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                options: FileOptions.None);
            encodedStream.CopyTo(destination);
            // Flushing without flushToDisk pushes buffered bytes to the operating system but does
            // not force them onto the physical disk.
            destination.Flush(flushToDisk: false);

            // Reports the length of the bytes actually written, which is the length of this last
            // in-memory encoding.
            return result with { EncodedBytes = encodedBytes };
        }

        return SearchQuality(
            EncodeWithQuality,
            targetBytes.Value,
            minimumQuality,
            cancellationToken);
    }

    /// <summary>
    /// Same decisions as EncodeImage, but every encoding stays in one memory stream whatever the
    /// RAM policy says, so estimating never writes files.
    /// </summary>
    private static EncodeResult EstimateEncodedImage(
        MagickImage image,
        MagickFormat format,
        ProcessingFileRequest request,
        long? targetBytes,
        CancellationToken cancellationToken)
    {
        using var encodedStream = new MemoryStream();

        // With no quality argument the image's current quality is left as set by PrepareForOutput.
        long Encode(int? quality = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            encodedStream.Position = 0;
            encodedStream.SetLength(0);

            if (quality is not null)
            {
                image.Quality = (uint)quality.Value;
            }

            image.Write(encodedStream);
            return encodedStream.Length;
        }

        if (format is not (MagickFormat.Jpeg or MagickFormat.WebP))
        {
            return new EncodeResult(Encode(), null, false);
        }

        if (targetBytes is null)
        {
            var fixedQuality = format == MagickFormat.Jpeg
                ? request.JpegQuality
                : request.WebPQuality;

            return new EncodeResult(
                Encode(fixedQuality),
                fixedQuality,
                false);
        }

        var minimumQuality = request.Capacity?.QualityProtection == true
            ? ProtectedMinimumQuality
            : 1;

        return SearchQuality(
            quality => Encode(quality),
            targetBytes.Value,
            minimumQuality,
            cancellationToken);
    }

    /// <summary>
    /// Bisects quality between the minimum and 100, keeping the highest candidate whose size fits
    /// the target; it relies on size rising with quality to discard half the range each step.
    /// </summary>
    private static EncodeResult SearchQuality(
        Func<int, long> encode,
        long targetBytes,
        int minimumQuality,
        CancellationToken cancellationToken)
    {
        var low = minimumQuality;
        var high = 100;
        int? bestQuality = null;
        // Tracks the most recent encoding because the encode callback may leave its output in a
        // file or stream, so the result must match what was encoded last.
        var lastCandidate = (Quality: 0, Bytes: 0L);

        while (low <= high)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = low + ((high - low) / 2);
            var bytes = encode(candidate);
            lastCandidate = (candidate, bytes);

            // Example with the minimum at 1 where only qualities up to 62 fit: the candidates run
            // 50 (fits), 75, 62 (fits), 68, 65, 63, the loop ends with best 62, and since the last
            // trial was 63 a final encode at 62 follows.
            if (bytes <= targetBytes)
            {
                bestQuality = candidate;
                low = candidate + 1;
            }
            else
            {
                high = candidate - 1;
            }
        }

        // Protection counts as applied only when no candidate fitted and the floor is above 1; the
        // result then uses the floor even though its size exceeds the target.
        var qualityProtectionApplied = bestQuality is null && minimumQuality > 1;
        var finalQuality = bestQuality ?? minimumQuality;

        // Re-encoding when the last trial differs from the chosen quality leaves the file or
        // stream, and the reported size, matching the final quality.
        if (lastCandidate.Quality != finalQuality)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lastCandidate = (finalQuality, encode(finalQuality));
        }

        return new EncodeResult(lastCandidate.Bytes, finalQuality, qualityProtectionApplied);
    }

    /// <summary>
    /// Applies the requested resize mode; an absent option or KeepOriginal leaves the image
    /// untouched, and invalid sizes throw ArgumentOutOfRangeException.
    /// </summary>
    private static void ApplyResize(MagickImage image, ImageResizeOptions? options)
    {
        if (options is null || options.Mode == ImageResizeMode.KeepOriginal)
        {
            return;
        }

        // The Pixel style uses the Point filter, which is nearest-neighbour sampling for crisp
        // pixel art; every other style uses the Triangle filter, which is bilinear.
        image.FilterType = options.ResamplingStyle == ImageResamplingStyle.Pixel
            ? FilterType.Point
            : FilterType.Triangle;

        switch (options.Mode)
        {
            case ImageResizeMode.LongEdge:
                ValidatePositive(options.LongEdgePixels, "長辺");
                // Example: a 4000x3000 image with a long edge of 1600 gives a scale of 1600 / 4000
                // = 0.4, so 1600x1200.
                var longEdgeScale = options.LongEdgePixels / (double)Math.Max(image.Width, image.Height);
                ResizeByScale(image, longEdgeScale, options.AllowUpscale);
                break;

            case ImageResizeMode.Percentage:
                // Percentages are decimals greater than 0 and at most 10,000, so 50 halves each
                // side and 10,000 enlarges a hundredfold when upscaling is allowed.
                if (options.Percentage <= 0 || options.Percentage > 10_000)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(options),
                        "倍率は0より大きく10000以下で指定してください。");
                }

                ResizeByScale(
                    image,
                    (double)(options.Percentage / 100m),
                    options.AllowUpscale);
                break;

            case ImageResizeMode.FitBox:
                ValidatePositive(options.WidthPixels, "幅");
                ValidatePositive(options.HeightPixels, "高さ");
                ResizeToDimensions(image, options);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(options), "未対応のリサイズ方法です。");
        }
    }

    /// <summary>
    /// Fits the image to the requested box in one of three ways: Stretch ignores the aspect ratio,
    /// CenterCrop covers the box and trims the overflow, and the remaining fit modes scale to fit
    /// inside the box.
    /// </summary>
    private static void ResizeToDimensions(MagickImage image, ImageResizeOptions options)
    {
        if (options.FitMode == ImageFitMode.Stretch)
        {
            // Without upscaling each axis is clamped separately to the current size, so stretching
            // may shrink one side while leaving the other unchanged.
            var width = options.AllowUpscale
                ? (uint)options.WidthPixels
                : Math.Min(image.Width, (uint)options.WidthPixels);
            var height = options.AllowUpscale
                ? (uint)options.HeightPixels
                : Math.Min(image.Height, (uint)options.HeightPixels);

            image.Resize(new MagickGeometry(width, height)
            {
                IgnoreAspectRatio = true
            });
            return;
        }

        var widthScale = options.WidthPixels / (double)image.Width;
        var heightScale = options.HeightPixels / (double)image.Height;
        // Example: 4000x3000 into a 1000x1000 box scales by 0.25 to fit inside (1000x750), or by
        // max(0.25, 0.333) to cover it (1333x1000) when CenterCrop is chosen.
        var scale = options.FitMode == ImageFitMode.CenterCrop
            ? Math.Max(widthScale, heightScale)
            : Math.Min(widthScale, heightScale);

        ResizeByScale(image, scale, options.AllowUpscale);

        if (options.FitMode != ImageFitMode.CenterCrop)
        {
            return;
        }

        // Clamping to the current size covers the case where upscaling was refused and the image
        // is smaller than the box; for the 1333x1000 example the crop is 1000x1000 at offset (166,
        // 0).
        var cropWidth = Math.Min(image.Width, (uint)options.WidthPixels);
        var cropHeight = Math.Min(image.Height, (uint)options.HeightPixels);
        var offsetX = (int)((image.Width - cropWidth) / 2);
        var offsetY = (int)((image.Height - cropHeight) / 2);

        image.Crop(new MagickGeometry(offsetX, offsetY, cropWidth, cropHeight));
        // Clears the page offset ImageMagick keeps after a crop, so the written image starts at
        // the origin.
        image.ResetPage();
    }

    private static void ResizeByScale(MagickImage image, double scale, bool allowUpscale)
    {
        // Without upscaling a scale of 1 or more leaves the image unchanged, so a smaller image is
        // never enlarged.
        if (!allowUpscale && scale >= 1)
        {
            return;
        }

        // Each side is rounded and held at least 1 pixel, so tiny scales on thin images still give
        // a valid geometry.
        var width = Math.Max(1, (uint)Math.Round(image.Width * scale));
        var height = Math.Max(1, (uint)Math.Round(image.Height * scale));
        image.Resize(width, height);
    }

    private static void ValidatePositive(int value, string name)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(name, name + "は1以上で指定してください。");
        }
    }

    /// <summary>
    /// Removes EXIF values selected by the removal flags and writes the edited profile back; images
    /// without an EXIF profile pass through unchanged.
    /// </summary>
    private static void ApplyMetadataPolicy(
        MagickImage image,
        ImageMetadataRemoval removal)
    {
        if (removal == ImageMetadataRemoval.None)
        {
            return;
        }

        var profile = image.GetExifProfile();

        if (profile is null)
        {
            return;
        }

        // Iterates over a snapshot because RemoveValue changes the profile's value collection
        // during the loop.
        foreach (var value in profile.Values.ToList())
        {
            var tagName = value.Tag.ToString();

            if (!ShouldRemoveExifTag(tagName, removal))
            {
                continue;
            }

            profile.RemoveValue(value.Tag);
        }

        // The embedded thumbnail is dropped along with capture data, since the Capture flag is the
        // only one that removes it.
        if (removal.HasFlag(ImageMetadataRemoval.Capture))
        {
            profile.RemoveThumbnail();
        }

        image.SetProfile(profile);
    }

    /// <summary>
    /// A tag is removed when any set flag claims it: GPS by name prefix, Camera and Capture by
    /// exact name in their sets.
    /// </summary>
    private static bool ShouldRemoveExifTag(
        string tagName,
        ImageMetadataRemoval removal)
    {
        if (removal.HasFlag(ImageMetadataRemoval.Gps) &&
            tagName.StartsWith("GPS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (removal.HasFlag(ImageMetadataRemoval.Camera) &&
            CameraExifTags.Contains(tagName))
        {
            return true;
        }

        return removal.HasFlag(ImageMetadataRemoval.Capture) &&
            CaptureExifTags.Contains(tagName);
    }

    /// <summary>
    /// Makes the output name carry the target's extension, so "photo.png" converted to WebP becomes
    /// "photo.webp" and a name without extension gains one; for JPEG, names already ending in
    /// ".jpg" or ".jpeg" are left alone.
    /// </summary>
    private static string EnsureOutputExtension(string fileName, OutputTarget target)
    {
        var extension = Path.GetExtension(fileName);

        if (target.Format == MagickFormat.Jpeg &&
            (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
             extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
        {
            return fileName;
        }

        if (!extension.Equals(target.Extension, StringComparison.OrdinalIgnoreCase))
        {
            return Path.ChangeExtension(fileName, target.Extension);
        }

        return fileName;
    }

    /// <summary>
    /// Streams the file with 1 MB buffers; the destination uses WriteThrough and CreateNew, and the
    /// final flush empties the stream's own buffer before the hash check reads the file.
    /// </summary>
    private static async Task CopyFileAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan | FileOptions.WriteThrough);

        await source.CopyToAsync(destination, bufferSize: 1024 * 1024, cancellationToken)
            .ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the copy by length first, which is cheap, and only on equal lengths hashes both files
    /// with SHA-256 and compares the digests.
    /// </summary>
    private static async Task<bool> FilesMatchAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        var sourceInfo = new FileInfo(sourcePath);
        var destinationInfo = new FileInfo(destinationPath);

        if (sourceInfo.Length != destinationInfo.Length)
        {
            return false;
        }

        using var source = File.OpenRead(sourcePath);
        using var destination = File.OpenRead(destinationPath);
        var sourceHash = await SHA256.HashDataAsync(source, cancellationToken).ConfigureAwait(false);
        var destinationHash = await SHA256.HashDataAsync(destination, cancellationToken).ConfigureAwait(false);

        return sourceHash.AsSpan().SequenceEqual(destinationHash);
    }

    /// <summary>
    /// Pairs the encoder format with the extension used when naming the output.
    /// </summary>
    private sealed record OutputTarget(MagickFormat Format, string Extension);

    /// <summary>
    /// Result of an encode: the byte length, the quality used (null for PNG and BMP), and whether
    /// the protection floor was used although it missed the target.
    /// </summary>
    private sealed record EncodeResult(
        long EncodedBytes,
        int? EffectiveQuality,
        bool QualityProtectionApplied);
}

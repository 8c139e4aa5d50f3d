/*
 * Checks the local file pipeline end to end on real images and videos written into a throwaway
 * folder. A Photo helper builds a noisy image with EXIF data. Each test runs one request through
 * LocalFileProcessingPipeline, the preview renderer, the naming planner or the video date reader.
 * It then reopens what was written with Magick.NET to check the format, size, pixels, metadata or
 * name. One pipeline and one folder are shared by all the tests in a class instance and are
 * dropped when the instance is disposed.
 */
using System.Buffers.Binary;
using System.Text;
using ImageMagick;
using LocalImageTool.Core.Licensing;
using LocalImageTool.Core.Naming;
using LocalImageTool.Core.Processing;
using LocalImageTool.Imaging;

namespace LocalImageTool.Tests;

public sealed class ImagingTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh folder, so output from one test never meets another's.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly LocalFileProcessingPipeline _pipeline = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Writes a width×height image into the test folder and returns its path, with the format taken
    /// from the file name's extension. The EXIF values set here are what the metadata and naming
    /// tests read back. With alpha set, the canvas starts fully transparent instead of sky blue.
    /// </summary>
    private string Photo(string name, uint width = 400, uint height = 300, string date = "2021:07:04 18:30:05", bool alpha = false)
    {
        using var image = new MagickImage(alpha ? MagickColors.Transparent : MagickColors.SkyBlue, width, height);
        // Noise keeps the image from compressing to almost nothing, so quality and capacity
        // settings make a measurable difference in file size.
        image.AddNoise(NoiseType.Gaussian);
        var exif = new ExifProfile();
        exif.SetValue(ExifTag.Make, "Camera Maker");
        exif.SetValue(ExifTag.Model, "Model 1");
        exif.SetValue(ExifTag.DateTimeOriginal, date);
        exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
        exif.SetValue(ExifTag.ISOSpeedRatings, [(ushort)400]);
        exif.SetValue(ExifTag.GPSLatitude, [new Rational(35, 1), new Rational(40, 1), new Rational(0, 1)]);
        image.SetProfile(exif);
        var path = Path.Combine(_folder.Path, name);
        image.Write(path);
        return path;
    }

    /// <summary>
    /// Starts from the shared core test request and only swaps in the output format.
    /// </summary>
    private static ProcessingFileRequest Request(string path, ImageOutputFormat format = ImageOutputFormat.KeepOriginal)
        => CoreProcessingTests.Request(path) with { OutputFormat = format };

    /// <summary>
    /// Resampling is fixed to Smooth; every other resize setting defaults to a no-op (zero sizes,
    /// 100 percent, no upscaling).
    /// </summary>
    private static ImageResizeOptions Resize(ImageResizeMode mode, int longEdge = 0, int width = 0, int height = 0, decimal percent = 100,
        ImageFitMode fit = ImageFitMode.FitInside, bool upscale = false)
        => new(mode, longEdge, width, height, percent, fit, upscale, ImageResamplingStyle.Smooth);

    /// <summary>
    /// Fails the test on anything but Succeeded, using the pipeline's error message as the
    /// assertion text.
    /// </summary>
    private async Task<FileProcessingResult> RunAsync(ProcessingFileRequest request)
    {
        var result = await _pipeline.ProcessAsync(request);
        Assert.True(result.Status == ProcessingStatus.Succeeded, result.ErrorMessage);
        return result;
    }

    [Theory]
    [InlineData(ImageOutputFormat.Jpeg, MagickFormat.Jpeg, ".jpg")]
    [InlineData(ImageOutputFormat.Png, MagickFormat.Png, ".png")]
    [InlineData(ImageOutputFormat.WebP, MagickFormat.WebP, ".webp")]
    public async Task ConvertsToTheChosenFormat(ImageOutputFormat format, MagickFormat expected, string extension)
    {
        // A transparent source shows whether alpha survives: PNG and WebP keep it, JPEG cannot.
        var source = Photo("clear.png", alpha: true);
        var result = await RunAsync(Request(source, format));

        // Output goes into a LocalImageTool_Output subfolder beside the source, with the extension
        // replaced to match the target format.
        Assert.Equal(Path.Combine(_folder.Path, "LocalImageTool_Output", "clear" + extension), result.OutputPath);
        using var output = new MagickImage(result.OutputPath!);
        Assert.Equal(expected, output.Format);
        Assert.Equal((400u, 300u), (output.Width, output.Height));
        Assert.Equal(format != ImageOutputFormat.Jpeg, output.HasAlpha);
    }

    [Fact]
    public async Task JpegFlattensTranslucentPixelsOnWhite()
    {
        var source = Path.Combine(_folder.Path, "translucent.png");
        // Half-transparent red. Composited on white, it should come out near 255 in red and about
        // 255×(1−0.5)≈127 in green, hence the 115–140 band.
        using (var image = new MagickImage(new MagickColor("#FF000080"), 40, 30))
        {
            image.Write(source);
        }

        var result = await RunAsync(Request(source, ImageOutputFormat.Jpeg));

        using var output = new MagickImage(result.OutputPath!);
        var pixel = output.GetPixels().GetPixel(20, 15).ToColor()!;
        Assert.InRange(pixel.R, 250, 255);
        Assert.InRange(pixel.G, 115, 140);
    }

    [Fact]
    public async Task CapacityTargetsAreMetOrProtectedAtQualityForty()
    {
        var source = Photo("big.jpg", 1200, 900);
        // FileTarget caps the output at an absolute byte count, here 60,000. The quality the
        // pipeline settled on must lie strictly between 0 and 100.
        var target = await RunAsync(Request(source) with { Capacity = new(ImageCapacityMode.FileTarget, 60_000, 100, false) });
        Assert.True(target.OutputBytes <= 60_000 && target.TargetCapacityMet);
        Assert.InRange(target.EffectiveQuality!.Value, 1, 99);

        // SourceRatio caps the output at a percentage of the source size; 30 means at most
        // length×30/100 bytes.
        var ratio = await RunAsync(Request(source) with { Capacity = new(ImageCapacityMode.SourceRatio, 0, 30, false) });
        Assert.True(ratio.OutputBytes <= new FileInfo(source).Length * 30 / 100);

        // A 1,000-byte target is unreachable for a 1200×900 noisy photo. With protection on,
        // quality stops at 40, the flag is raised and the target counts as unmet, but the run
        // still succeeds.
        var protectedResult = await RunAsync(Request(source) with { Capacity = new(ImageCapacityMode.FileTarget, 1_000, 100, true) });
        Assert.Equal(40, protectedResult.EffectiveQuality);
        Assert.True(protectedResult.QualityProtectionApplied);
        Assert.False(protectedResult.TargetCapacityMet);

        // PNG has no quality setting to trade for size, so a capacity target on PNG output makes
        // the run fail. ProcessAsync is called directly here because RunAsync would assert
        // success.
        var png = await _pipeline.ProcessAsync(Request(source, ImageOutputFormat.Png) with { Capacity = new(ImageCapacityMode.FileTarget, 1_000, 100, true) });
        Assert.Equal(ProcessingStatus.Failed, png.Status);
    }

    /// <summary>
    /// Each case resizes the 400×300 photo. LongEdge 100 gives 100×75. LongEdge 800 leaves it at
    /// 400×300 unless upscaling is on, which gives 800×600. A 100×100 box gives 100×75 when fitting
    /// inside and 100×100 with a center crop. Stretch to 50×500 without upscaling is expected to
    /// give 50×300. Fifty percent gives 200×150.
    /// </summary>
    [Theory]
    [InlineData(ImageResizeMode.LongEdge, 100, 0, 0, 100, ImageFitMode.FitInside, false, 100, 75)]
    [InlineData(ImageResizeMode.LongEdge, 800, 0, 0, 100, ImageFitMode.FitInside, false, 400, 300)]
    [InlineData(ImageResizeMode.LongEdge, 800, 0, 0, 100, ImageFitMode.FitInside, true, 800, 600)]
    [InlineData(ImageResizeMode.FitBox, 0, 100, 100, 100, ImageFitMode.FitInside, false, 100, 75)]
    [InlineData(ImageResizeMode.FitBox, 0, 100, 100, 100, ImageFitMode.CenterCrop, false, 100, 100)]
    [InlineData(ImageResizeMode.FitBox, 0, 50, 500, 100, ImageFitMode.Stretch, false, 50, 300)]
    [InlineData(ImageResizeMode.Percentage, 0, 0, 0, 50, ImageFitMode.FitInside, false, 200, 150)]
    public async Task ResizesAsAsked(ImageResizeMode mode, int longEdge, int width, int height, int percent, ImageFitMode fit, bool upscale, int expectedWidth, int expectedHeight)
    {
        var result = await RunAsync(Request(Photo("r.png"), ImageOutputFormat.Png) with { Resize = Resize(mode, longEdge, width, height, percent, fit, upscale) });
        using var output = new MagickImage(result.OutputPath!);
        Assert.Equal(((uint)expectedWidth, (uint)expectedHeight), (output.Width, output.Height));
    }

    [Fact]
    public async Task RemovesOnlyTheChosenMetadata()
    {
        var source = Photo("meta.jpg");
        IExifProfile Exif(FileProcessingResult result) => new MagickImage(result.OutputPath!).GetExifProfile()!;

        // Removing GPS must clear the latitude while the camera make survives.
        var gps = Exif(await RunAsync(Request(source) with { MetadataRemoval = ImageMetadataRemoval.Gps }));
        Assert.Null(gps.GetValue(ExifTag.GPSLatitude));
        Assert.Equal("Camera Maker", gps.GetValue(ExifTag.Make)?.Value);

        // The removal options are flags. Camera takes the make; Capture takes the original date
        // and ISO; GPS, which was not chosen, stays.
        var cameraAndCapture = Exif(await RunAsync(Request(source) with { MetadataRemoval = ImageMetadataRemoval.Camera | ImageMetadataRemoval.Capture }));
        Assert.Null(cameraAndCapture.GetValue(ExifTag.Make));
        Assert.Null(cameraAndCapture.GetValue(ExifTag.DateTimeOriginal));
        Assert.Null(cameraAndCapture.GetValue(ExifTag.ISOSpeedRatings));
        Assert.NotNull(cameraAndCapture.GetValue(ExifTag.GPSLatitude));
    }

    [Fact]
    public async Task RenameOnlyCopiesBytesAndASecondRunNeverOverwrites()
    {
        // A non-image file of counting bytes; FileRename copies it without touching its content.
        var video = _folder.File("clip.mp4", 5000);
        var request = CoreProcessingTests.Request(video, ProcessingFileKind.FileRename) with { DesiredFileName = "2021-07-04.mp4" };

        var first = await RunAsync(request);
        // The same request runs twice. The second run must not overwrite the first output and
        // instead gets a " (2)" suffix before the extension.
        var second = await RunAsync(request);

        Assert.Equal("2021-07-04.mp4", Path.GetFileName(first.OutputPath));
        Assert.Equal("2021-07-04 (2).mp4", second.FinalFileName);
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(first.OutputPath!));
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(second.OutputPath!));
    }

    [Fact]
    public async Task EstimateIsTheSizeTheRunWrites()
    {
        // Estimating and running use the same request, and the estimate is expected to match the
        // written byte count exactly, not just approximately.
        var request = Request(Photo("e.png"), ImageOutputFormat.WebP) with { WebPQuality = 70, Resize = Resize(ImageResizeMode.Percentage, percent: 50) };
        var estimate = await _pipeline.EstimateAsync(request);
        var result = await RunAsync(request);
        Assert.Equal(result.OutputBytes, estimate.EstimatedBytes);
        Assert.Equal(70, estimate.EffectiveQuality);
    }

    [Fact]
    public async Task PreviewShowsBothSidesWithinTheLongEdge()
    {
        var request = Request(Photo("wide.jpg", 2000, 1000)) with { Resize = Resize(ImageResizeMode.LongEdge, longEdge: 500) };
        // 1400 caps the long edge of the preview images. The 2000×1000 original is shown at
        // 1400×700, while the processed side is already 500×250 after the LongEdge 500 resize and
        // stays at that size.
        var preview = await new ImageComparisonPreviewRenderer().RenderAsync(request, 1400, CancellationToken.None);

        Assert.Equal((2000u, 1000u, 500u, 250u), (preview.OriginalWidth, preview.OriginalHeight, preview.ProcessedWidth, preview.ProcessedHeight));
        using var original = new MagickImage(preview.OriginalPng);
        using var processed = new MagickImage(preview.ProcessedPng);
        Assert.Equal((MagickFormat.Png, 1400u, 700u), (original.Format, original.Width, original.Height));
        Assert.Equal((500u, 250u), (processed.Width, processed.Height));
        // Rendering a preview must write nothing to the output folder.
        Assert.False(Directory.Exists(Path.Combine(_folder.Path, "LocalImageTool_Output")));

        // The Free edition refuses this request, which carries both a GPS removal and a resize.
        // The preview throws instead of returning a failed result.
        var refused = request with { Edition = ProductEdition.Free, MetadataRemoval = ImageMetadataRemoval.Gps };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ImageComparisonPreviewRenderer().RenderAsync(refused, 1400, CancellationToken.None));
    }

    [Fact]
    public async Task NamingPlanNumbersByCaptureDateAndFillsThePattern()
    {
        var requests = new[]
        {
            Request(Photo("b.jpg", 40, 30, "2022:01:02 10:00:00"), ImageOutputFormat.WebP),
            Request(Photo("a.jpg", 40, 30, "2021:05:06 07:08:09")),
        };
        // Sequence numbers follow capture date, not input order. The later-listed a.jpg has the
        // earlier date, so it gets 001 while the plan keeps the input order. The aperture
        // placeholder comes from FNumber 28/10 as f2.8, the ISO placeholder from ISOSpeedRatings,
        // and the extension from each request's output format.
        var plan = await PhotoNamingPlanner.CreatePlanAsync(requests, new PhotoNamingOptions("{yyyy}{MM}{dd}_{seq}_{aperture}_{iso}", "x"));

        Assert.Equal(["20220102_002_f2.8_400.webp", "20210506_001_f2.8_400.jpg"], plan.Select(item => item.Request.DesiredFileName));
    }

    [Fact]
    public void VideoDatesComeFromMp4MovieHeadersAndAviIdit()
    {
        var date = new DateTimeOffset(2021, 7, 4, 18, 30, 5, TimeSpan.Zero);
        // MP4/QuickTime movie header times count seconds from 1904-01-01 UTC.
        var seconds = (ulong)(date - new DateTimeOffset(1904, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
        // Builds an ISO base-media box: a 4-byte big-endian size that includes the 8-byte header,
        // a 4-character type, then the concatenated children.
        byte[] Box(string type, params byte[][] content)
        {
            var body = content.SelectMany(part => part).ToArray();
            var box = new byte[8 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
            body.CopyTo(box, 8);
            return box;
        }
        // Version 0 mvhd: one version byte and three flag bytes, then a 32-bit creation time.
        var version0 = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(version0.AsSpan(4), (uint)seconds);
        // Version 1 mvhd: version byte 1, then a 64-bit creation time at the same offset.
        var version1 = new byte[20];
        version1[0] = 1;
        BinaryPrimitives.WriteUInt64BigEndian(version1.AsSpan(4), seconds);
        var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4]);
        File.WriteAllBytes(Path.Combine(_folder.Path, "v0.mp4"), [.. ftyp, .. Box("moov", Box("mvhd", version0))]);
        // The empty trak box ahead of mvhd makes the reader walk past a sibling instead of finding
        // mvhd first inside moov.
        File.WriteAllBytes(Path.Combine(_folder.Path, "v1.mov"), [.. ftyp, .. Box("moov", Box("trak"), Box("mvhd", version1))]);
        // The AVI IDIT chunk holds a ctime-style text date padded with NULs. Its size is
        // little-endian, as RIFF requires, and the RIFF and LIST sizes are left as placeholder
        // bytes.
        var idit = Encoding.ASCII.GetBytes("Sun Jul 04 18:30:05 2021\0\0");
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)idit.Length);
        File.WriteAllBytes(Path.Combine(_folder.Path, "clip.avi"), [.. Encoding.ASCII.GetBytes("RIFF....AVI LIST....IDIT"), .. size, .. idit]);

        foreach (var name in new[] { "v0.mp4", "v1.mov" })
        {
            // MP4 times are UTC, so the reader is expected to report them as local time with the
            // embedded source.
            Assert.Equal(new VideoCaptureDateResult(date.LocalDateTime, true, "embedded"), VideoCaptureDateReader.Read(Path.Combine(_folder.Path, name)));
        }
        Assert.Equal(new DateTime(2021, 7, 4, 18, 30, 5), VideoCaptureDateReader.Read(Path.Combine(_folder.Path, "clip.avi")).CaptureDate);
        // A file of counting bytes has no recognizable boxes, so no embedded date is reported.
        Assert.False(VideoCaptureDateReader.Read(_folder.File("blank.mp4", 40)).HasEmbeddedDate);
    }

    [Fact]
    public async Task FreeRequestWithTwoOperationsIsRefused()
    {
        // Converting to PNG and resizing are two operations, which the Free edition refuses. The
        // refusal happens before any output folder is created.
        var request = Request(Photo("free.jpg"), ImageOutputFormat.Png) with { Edition = ProductEdition.Free, Resize = Resize(ImageResizeMode.Percentage, percent: 50) };
        var result = await _pipeline.ProcessAsync(request);
        Assert.Equal(ProcessingStatus.Failed, result.Status);
        Assert.Contains("Free版", result.ErrorMessage);
        Assert.False(Directory.Exists(Path.Combine(_folder.Path, "LocalImageTool_Output")));
    }
}

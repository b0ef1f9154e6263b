/*
 * End-to-end tests that run the real ffmpeg and ffprobe found by ToolPaths beside the test
 * binaries. Clip is one fixture shared by every JobTests test: it makes a temporary directory and
 * builds short clips there with ffmpeg's lavfi sources. It also decodes frames with
 * FfmpegArgs.PreviewFrame, the program's own decode path. The tests run preview, batch, cancel,
 * self-test, probing and detection, then judge the results by mean brightness in regions inside
 * and outside the white square. Dispose deletes the directory along with every output.
 */
using OpenCvSharp;
using TalreLia.Core;

namespace TalreLia.Tests;

/// <summary>A grey 320x240 clip with a white 96x96 square (the stand-in face) at 112,72 and a tone.</summary>
public sealed class Clip : IDisposable
{
    /// <summary>
    /// Each fixture gets its own unique temp directory, so every clip and output the tests write
    /// lives under one root that Dispose can remove.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("talrelia_test_").FullName;
    /// <summary>
    /// Resolve throws when the model is missing from the base directory, which makes fixture
    /// construction, and so every test in the class, fail.
    /// </summary>
    public readonly ToolPaths Tools = ToolPaths.Resolve(AppContext.BaseDirectory);

    public string Make(string name, int seconds)
    {
        string path = Path.Combine(Dir, name);
        // Two lavfi inputs: grey 320x240 at 25 fps with a filled white square covering x 112..207
        // and y 72..167, and a 440 Hz tone for the audio track; mpeg4 at -q:v 2 keeps artefacts
        // small enough for the brightness ranges asserted later.
        var (code, _, err) = ProcessRunner.RunTextAsync(Tools.Ffmpeg, new[] { "-v", "error", "-y",
            "-f", "lavfi", "-i", $"color=c=gray:s=320x240:r=25:d={seconds},drawbox=x=112:y=72:w=96:h=96:c=white:t=fill",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
            "-c:v", "mpeg4", "-q:v", "2", "-c:a", "aac", path }, CancellationToken.None).Result;
        // ffmpeg's stderr tail is the assertion message, so a failed clip build shows why.
        Assert.True(code == 0, err);
        return path;
    }

    /// <summary>The frame at second `at`, decoded as the program decodes it.</summary>
    public Mat Frame(string path, double at)
    {
        var info = MediaProbe.ProbeAsync(Tools.Ffprobe, path, CancellationToken.None).Result;
        // PreviewFrame seeks before the input and emits one bgr24 frame, so raw should hold
        // OutWidth x OutHeight x 3 bytes.
        var (_, raw, _) = ProcessRunner.RunBytesAsync(Tools.Ffmpeg, FfmpegArgs.PreviewFrame(path, info, at), CancellationToken.None).Result;
        var mat = new Mat(info.OutHeight, info.OutWidth, MatType.CV_8UC3);
        // The copy relies on raw being exactly that size: a freshly allocated Mat has no row
        // padding, so the bytes land row by row.
        System.Runtime.InteropServices.Marshal.Copy(raw, 0, mat.Data, raw.Length);
        return mat;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}

public class JobTests : IClassFixture<Clip>
{
    private readonly Clip _clip;
    public JobTests(Clip clip) => _clip = clip;

    /// <summary>
    /// Val0 is the blue channel's mean over a size x size square; on grey, white and black pixels
    /// all channels match, so it reads as brightness.
    /// </summary>
    private static double Mean(Mat m, int x, int y, int size) => Cv2.Mean(new Mat(m, new Rect(x, y, size, size))).Val0;

    [Fact]
    public async Task Preview_CoversTheFaceAndCountsIt()
    {
        string src = _clip.Make("preview.mp4", 2);
        var preview = await new VideoProcessor(_clip.Tools).RenderPreviewAsync(src, new BlurOptions { Effect = EffectType.Solid }, CancellationToken.None);

        using var png = Cv2.ImDecode(preview.Png, ImreadModes.Color);
        Assert.Equal((320, 240), (png.Width, png.Height));
        Assert.True(preview.FaceCount >= 1);
        // The region 140..179 by 100..139 lies inside the square, so a mean of 80 or less (down
        // from about 255) shows the solid fill covered it.
        Assert.InRange(Mean(png, 140, 100, 40), 0, 80);     // the square, now the solid colour
        // A corner far from the square must stay near grey 128, proving the effect stayed within
        // its box.
        Assert.InRange(Mean(png, 0, 0, 40), 110, 150);      // a far corner, still grey
    }

    [Fact]
    public async Task Batch_WritesH264AacWithTheFaceCovered()
    {
        // An mkv input must still come out as an mp4 named by OutputNamer.
        string src = _clip.Make("batch.mkv", 2);
        string outDir = Path.Combine(_clip.Dir, "out");
        var reports = new List<double>();
        var opt = new BlurOptions { Effect = EffectType.Solid, SolidR = 0, SolidG = 0, SolidB = 0, Quality = Quality.Low };

        string output = await new VideoProcessor(_clip.Tools).ProcessAsync(src, outDir, opt, new SyncProgress(reports.Add), CancellationToken.None);

        var info = await MediaProbe.ProbeAsync(_clip.Tools.Ffprobe, output, CancellationToken.None);
        // Either encoder branch yields h264, and the aac audio comes from Encode's fixed
        // arguments; 320x240 is already even, so the size is unchanged.
        Assert.Equal(("h264", "aac", 320, 240), (info.VideoCodec, info.AudioCodec, info.Width, info.Height));
        Assert.Matches(@"batch_faceblur_\d{8}_\d{6}\.mp4$", output);
        using (var frame = _clip.Frame(output, 1))
        {
            // The region 130..189 by 90..149 sits inside the square; solid black must bring it to
            // 40 or below.
            Assert.InRange(Mean(frame, 130, 90, 60), 0, 40);
            Assert.InRange(Mean(frame, 0, 0, 40), 110, 150);
        }
        // The last progress value must be exactly 1.0; SyncProgress delivers every report before
        // ProcessAsync returns, so reports[^1] is final.
        Assert.Equal(1.0, reports[^1]);
        Assert.Empty(Directory.GetFiles(outDir, "*.part"));
    }

    [Fact]
    public async Task Stop_KillsFfmpegAndLeavesNoFile()
    {
        // A 20-second clip gives time to cancel mid-run once progress passes 5 percent.
        string src = _clip.Make("long.mp4", 20);
        string outDir = Path.Combine(_clip.Dir, "stopped");
        using var cts = new CancellationTokenSource();

        // Cancel fires from inside the progress callback while encoding is underway;
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new VideoProcessor(_clip.Tools).ProcessAsync(
            src, outDir, new BlurOptions { Quality = Quality.Low }, new SyncProgress(p => { if (p > 0.05) cts.Cancel(); }), cts.Token));

        // GetFiles throws if outDir does not exist, so this requires the directory to exist yet
        // hold no file at all, partial or finished.
        Assert.Empty(Directory.GetFiles(outDir));
    }

    [Fact]
    public async Task SelfTest_PassesAndLogsIt()
    {
        string log = Path.Combine(_clip.Dir, "logs", "selftest.txt");
        Assert.True(await SelfTest.RunAsync(AppContext.BaseDirectory, log), File.Exists(log) ? File.ReadAllText(log) : "no log");
        Assert.EndsWith("SELFTEST PASS", File.ReadAllText(log).TrimEnd());
    }

    [Fact]
    public void ToolPaths_ThrowsWithoutTheModel()
    {
        // Clip.Dir has no models folder, so Resolve throws before it looks for ffmpeg.
        var ex = Assert.Throws<FileNotFoundException>(() => ToolPaths.Resolve(_clip.Dir));
        Assert.Contains("model", ex.Message);
    }

    [Fact]
    public async Task AddVideos_QueuesKnownAndProbesUnknown()
    {
        string video = _clip.Make("clip.mp4", 1);
        // The same bytes under .bin: not in the Video set, so IsSupported is false, but not in
        // NotVideo either, so ShouldProbe lets it through and probing finds moving video.
        string renamed = Path.ChangeExtension(video, ".bin");
        File.Copy(video, renamed);
        string picture = Path.Combine(_clip.Dir, "picture.bin");
        using (var noise = new Mat(240, 320, MatType.CV_8UC3))
        {
            // Random noise barely compresses, so the PNG is far above the 4 KB MinProbeSize and
            // must be rejected by probing rather than by size.
            Cv2.Randu(noise, Scalar.All(0), Scalar.All(255));
            Cv2.ImWrite(Path.ChangeExtension(picture, ".png"), noise);
        }
        // Copying to .bin hides the format from the extension; only the probe result can reject
        // it.
        File.Copy(Path.ChangeExtension(picture, ".png"), picture);
        long size = new FileInfo(picture).Length;
        async Task<bool> Moving(string p) => SupportedFormats.IsMovingVideo(await MediaProbe.ProbeAsync(_clip.Tools.Ffprobe, p, CancellationToken.None));

        Assert.True(SupportedFormats.IsSupported(video));
        Assert.True(SupportedFormats.IsSupported("CLIP.MOV"));
        Assert.False(SupportedFormats.IsSupported(renamed));
        Assert.True(SupportedFormats.ShouldProbe(renamed, new FileInfo(renamed).Length));
        Assert.True(await Moving(renamed));
        Assert.True(SupportedFormats.ShouldProbe(picture, size));
        Assert.False(await Moving(picture));
        // .txt and .JPG are in NotVideo (case-insensitive), and 100 bytes is under MinProbeSize,
        // so none of these is probed.
        Assert.False(SupportedFormats.ShouldProbe("notes.txt", size));
        Assert.False(SupportedFormats.ShouldProbe("photo.JPG", size));
        Assert.False(SupportedFormats.ShouldProbe("tiny.bin", 100));
    }

    [Fact]
    public void Detector_FindsTheBrightSquareOnly()
    {
        using var fd = new FaceDetector(_clip.Tools.ModelPath);
        // A 640x360 grey frame with a 120x120 white square at 200,100.
        using var frame = new Mat(360, 640, MatType.CV_8UC3, Scalar.All(128));
        var square = new BoxF(200, 100, 120, 120);
        Cv2.Rectangle(frame, new Rect(200, 100, 120, 120), Scalar.All(255), -1);

        // Detect runs twice on the same frame, so a repeated call must also find the square, and
        // DetectThorough runs third. Every set must be non-empty, with each box centre inside the
        // square and no pair overlapping beyond IoU 0.3; d == e skips comparing a detection with
        // itself.
        foreach (var dets in new[] { fd.Detect(frame, 0.6f, 0.3f), fd.Detect(frame, 0.6f, 0.3f), fd.DetectThorough(frame, 0.6f, 0.3f) })
        {
            Assert.NotEmpty(dets);
            Assert.All(dets, d => Assert.True(d.Box.CenterX > square.X && d.Box.CenterX < square.Right
                                              && d.Box.CenterY > square.Y && d.Box.CenterY < square.Bottom));
            Assert.All(dets, d => Assert.All(dets, e => Assert.True(d == e || BoxF.IoU(d.Box, e.Box) <= 0.3f)));
        }
        using var grey = new Mat(360, 640, MatType.CV_8UC3, Scalar.All(128));
        // A frame with no bright region must give no detections even at the lower 0.45 threshold.
        Assert.Empty(fd.DetectThorough(grey, 0.45f, 0.3f));
    }
}

/// <summary>Reports on the caller's thread, so every value is in before ProcessAsync returns.</summary>
internal sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    public void Report(double value) => report(value);
}

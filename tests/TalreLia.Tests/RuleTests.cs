/*
 * Rule tests that start no process: MediaProbe.Parse is fed hand-built ffprobe JSON, FaceTracker
 * is stepped frame by frame with fixed detections, and EffectRenderer runs on random-noise Mats
 * checked by pixel difference.
 */
using OpenCvSharp;
using TalreLia.Core;

namespace TalreLia.Tests;

public class MediaProbeParseTests
{
    /// <summary>
    /// Wraps the streams in the streams/format shape Parse reads; the default format gives a
    /// 10-second duration.
    /// </summary>
    private static VideoInfo Parse(string streams, string format = "\"duration\": \"10.0\"")
        => MediaProbe.Parse($"{{ \"streams\": [ {streams} ], \"format\": {{ {format} }} }}");

    private const string Audio = "{ \"index\": 0, \"codec_type\": \"audio\", \"codec_name\": \"aac\" }";

    [Fact]
    public void Rotation_FromSideDataThenTag_SwapsTheDisplaySize()
    {
        // Side-data rotation -90 comes out as 270, and a quarter turn swaps the display size:
        // 1920x1080 becomes 1080x1920.
        var side = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 1920, \"height\": 1080, \"side_data_list\": [ { \"rotation\": -90 } ] }");
        Assert.Equal((270, 1080, 1920), (side.Rotation, side.DisplayWidth, side.DisplayHeight));

        var tag = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 640, \"height\": 480, \"tags\": { \"rotate\": \"90\" } }");
        // With no side data, the rotate tag is used, and the output size is swapped too.
        Assert.Equal((90, 480, 640), (tag.Rotation, tag.OutWidth, tag.OutHeight));
    }

    [Fact]
    public void Size_SampleAspectWidensAndOutputStaysEven()
    {
        // A 32:27 sample aspect widens 720 to 720 x 32 / 27 = 853.3, shown as 853; the output
        // drops the odd pixel to 852, and the height stays 480.
        var sar = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 720, \"height\": 480, \"sample_aspect_ratio\": \"32:27\" }");
        Assert.Equal((853, 852, 480), (sar.DisplayWidth, sar.OutWidth, sar.OutHeight));

        var odd = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 641, \"height\": 361, \"sample_aspect_ratio\": \"1:1\" }");
        // With square pixels, 641x361 loses the odd last pixel on each axis.
        Assert.Equal((640, 360), (odd.OutWidth, odd.OutHeight));
    }

    [Fact]
    public void Streams_CoverArtSkippedAndNoVideoReported()
    {
        // Index 1 is an attached picture, so it is skipped and stream 2 becomes the video.
        var info = Parse(Audio + ", { \"index\": 1, \"codec_type\": \"video\", \"codec_name\": \"mjpeg\", \"width\": 300, \"height\": 300, \"disposition\": { \"attached_pic\": 1 } }"
                         + ", { \"index\": 2, \"codec_type\": \"video\", \"codec_name\": \"h264\", \"width\": 1280, \"height\": 720 }");
        Assert.Equal((true, 2, "h264", true, "aac"), (info.HasVideo, info.VideoStreamIndex, info.VideoCodec, info.HasAudio, info.AudioCodec));

        var none = Parse(Audio);
        // Audio only: index -1 marks no video, and the duration still comes from the format.
        Assert.Equal((false, -1, true, 10.0), (none.HasVideo, none.VideoStreamIndex, none.HasAudio, none.Duration));
    }

    [Fact]
    public void Rates_FallBackToBaseRateThenThirty()
    {
        // avg_frame_rate 0/0 is unusable, so r_frame_rate is used, kept verbatim as text for
        // ffmpeg's -r and as about 29.97 as a number.
        var r = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 2, \"height\": 2, \"avg_frame_rate\": \"0/0\", \"r_frame_rate\": \"30000/1001\" }");
        Assert.Equal("30000/1001", r.FpsText);
        Assert.Equal(29.97, r.FpsValue, 2);

        // 1000 fps is rejected and 0/1 is invalid, so both fall back to 30.
        var wild = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 2, \"height\": 2, \"avg_frame_rate\": \"1000/1\", \"r_frame_rate\": \"0/1\" }");
        Assert.Equal(("30", 30.0), (wild.FpsText, wild.FpsValue));
    }

    [Fact]
    public void Duration_StreamTagAndStartOffset()
    {
        // The DURATION tag gives 62 + 0.5 = 62.5 s; the offset is the stream start minus the
        // format start, 1.5 - 0.5 = 1.0; the format has no duration, so Duration is 0.
        var info = Parse("{ \"index\": 0, \"codec_type\": \"video\", \"width\": 2, \"height\": 2, \"start_time\": \"1.5\", \"tags\": { \"DURATION\": \"00:01:02.500000000\" } }",
                         "\"start_time\": \"0.5\"");
        Assert.Equal((62.5, 1.0, 0.0), (info.VideoDuration, info.VideoStartOffset, info.Duration));
    }
}

public class FaceTrackerTests
{
    private static readonly Detection Face = new(new BoxF(100, 100, 50, 50), 0.9f);
    private static readonly Detection[] None = Array.Empty<Detection>();

    [Fact]
    public void EstablishedTrack_HeldForHoldFramesThenDropped()
    {
        // With a hold of 5, three hits establish the track; five empty updates still return it,
        // and the sixth drops it.
        var t = new FaceTracker(5);
        for (int i = 0; i < 3; i++) Assert.Single(t.Update(new[] { Face }, 0.6f));
        for (int i = 0; i < 5; i++) Assert.Single(t.Update(None, 0.6f));
        Assert.Empty(t.Update(None, 0.6f));
        Assert.Equal(0, t.ActiveTracks);
    }

    [Fact]
    public void YoungTrack_GoneAfterFourMisses()
    {
        // A track seen only once outlives four misses but is gone on the fifth, although the hold
        // is 30.
        var t = new FaceTracker(30);
        t.Update(new[] { Face }, 0.6f);
        for (int i = 0; i < 4; i++) Assert.Single(t.Update(None, 0.6f));
        Assert.Empty(t.Update(None, 0.6f));
    }

    [Fact]
    public void WeakDetection_StartsNoTrackButKeepsOneAlive()
    {
        // A score of 0.4 is below the 0.6 threshold: it cannot start a track, but it keeps an
        // established one alive for ten frames, well past the hold of 2.
        var weak = Face with { Score = 0.4f };
        var t = new FaceTracker(2);
        Assert.Empty(t.Update(new[] { weak }, 0.6f));
        Assert.Equal(0, t.ActiveTracks);

        for (int i = 0; i < 3; i++) t.Update(new[] { Face }, 0.6f);
        for (int i = 0; i < 10; i++) Assert.Single(t.Update(new[] { weak }, 0.6f));
        Assert.Equal(1, t.ActiveTracks);
    }
}

public class EffectRendererTests
{
    [Fact]
    public void EveryEffect_ChangesOnlyTheExpandedBox()
    {
        using var src = new Mat(200, 200, MatType.CV_8UC3);
        Cv2.Randu(src, Scalar.All(0), Scalar.All(255));
        var box = new BoxF(60, 60, 60, 60);
        // ExpandRatio 0.3 of 60 adds 18, split 9 per side: 60 - 9 = 51 with size 78, so every
        // change must fall in 51..128.
        var expanded = new Rect(51, 51, 78, 78);

        foreach (EffectType e in Enum.GetValues<EffectType>())
        {
            using var frame = src.Clone();
            EffectRenderer.Apply(frame, new[] { box }, new BlurOptions { Effect = e, ExpandRatio = 0.3f });
            using var diff = new Mat();
            Cv2.Absdiff(frame, src, diff);
            using var changed = diff.CvtColor(ColorConversionCodes.BGR2GRAY).Threshold(0, 255, ThresholdTypes.Binary);
            int inside = Cv2.CountNonZero(new Mat(changed, expanded));
            Assert.True(inside > 0, $"{e} changed nothing");
            // If all changed pixels in the frame equal those inside the expanded rectangle,
            // nothing was drawn outside it.
            Assert.True(Cv2.CountNonZero(changed) == inside, $"{e} drew outside the box");
        }
    }

    [Fact]
    public void TinyBox_IsSkipped()
    {
        using var src = new Mat(50, 50, MatType.CV_8UC3);
        Cv2.Randu(src, Scalar.All(0), Scalar.All(255));
        using var frame = src.Clone();
        // A box only 3 pixels wide is skipped, so even Solid leaves every channel unchanged and
        // the diff sums to zero.
        EffectRenderer.Apply(frame, new[] { new BoxF(10, 10, 3, 20) }, new BlurOptions { Effect = EffectType.Solid, ExpandRatio = 0 });
        using var diff = new Mat();
        Cv2.Absdiff(frame, src, diff);
        Assert.Equal(Scalar.All(0), Cv2.Sum(diff));
    }
}

using System.Globalization;

namespace TalreLia.Core;

/// <summary>
/// ffmpeg command lines for VideoProcessor: raw bgr24 frames of VideoInfo's OutWidth x OutHeight
/// go out of the decoder and into the encoder. ffmpeg applies the rotation itself (autorotate);
/// the scale then squares the pixels and drops an odd last pixel.
/// </summary>
public static class FfmpegArgs
{
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string[] RawOut(VideoInfo info) => new[]
    {
        "-map", $"0:{info.VideoStreamIndex}", "-an", "-sn", "-dn",
        "-vf", $"scale={info.OutWidth}:{info.OutHeight},setsar=1",
        "-f", "rawvideo", "-pix_fmt", "bgr24", "pipe:1"
    };

    public static string[] Decode(string input, VideoInfo info) =>
        new[] { "-v", "error", "-nostdin", "-i", input, "-r", info.FpsText }.Concat(RawOut(info)).ToArray();

    public static string[] PreviewFrame(string input, VideoInfo info, double at) =>
        new[] { "-v", "error", "-nostdin", "-ss", Num(at), "-i", input, "-frames:v", "1" }.Concat(RawOut(info)).ToArray();

    public static string[] Encode(string input, string output, VideoInfo info, BlurOptions opt, bool hw)
    {
        var a = new List<string>
        {
            "-v", "error", "-y",
            "-f", "rawvideo", "-pix_fmt", "bgr24", "-s", $"{info.OutWidth}x{info.OutHeight}", "-framerate", info.FpsText,
            "-i", "pipe:0",
            "-i", input,
            "-map", "0:v:0", "-map", "1:a:0?"
        };
        if (hw)
        {
            var (quality, qp) = opt.Quality switch { Quality.Low => ("speed", "28"), Quality.High => ("quality", "18"), _ => ("balanced", "23") };
            a.AddRange(new[] { "-c:v", "h264_amf", "-quality", quality, "-rc", "cqp", "-qp_i", qp, "-qp_p", qp });
        }
        else
        {
            var (preset, crf) = opt.Quality switch { Quality.Low => ("veryfast", "26"), Quality.High => ("slow", "18"), _ => ("medium", "22") };
            a.AddRange(new[] { "-c:v", "libx264", "-preset", preset, "-crf", crf });
        }
        a.AddRange(new[] { "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "160k", "-movflags", "+faststart", "-f", "mp4", output });
        return a.ToArray();
    }
}

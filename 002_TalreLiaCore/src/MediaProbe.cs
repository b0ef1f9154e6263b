/*
 * Runs ffprobe on a media file, turns its JSON report into a VideoInfo record, and works out
 * display and output frame sizes from it. ProbeAsync starts the process and hands its output text
 * to Parse. Parse takes the first real video stream and the first audio stream, then reads the
 * container's duration and start time. Small helpers turn ffprobe's string fields (fractions,
 * clock times, rotation metadata) into numbers, and fall back to 0 or a default when a field is
 * missing or malformed.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TalreLia.Core;

public sealed record VideoInfo(

    bool HasVideo,
    int VideoStreamIndex,
    int Width,
    int Height,
    int Rotation,
    string FpsText,
    double FpsValue,
    double Duration,
    string VideoCodec,
    bool HasAudio,
    string AudioCodec,
    double Sar = 1.0,
    double VideoDuration = 0,
    double VideoStartOffset = 0)
{

    /// <summary>
    /// Scales the stored width by the sample aspect ratio so the pixels become square. A ratio that
    /// is not positive, or lies within 0.01 of 1, is ignored. For example, Width 720 with Sar 32/27
    /// (about 1.185) gives 853.
    /// </summary>
    private int SquareWidth => Sar > 0 && Math.Abs(Sar - 1) > 0.01
        ? (int)Math.Round(Width * Sar)
        : Width;

    /// <summary>
    /// Parse keeps Rotation in 0..359, so % 180 == 90 matches both 90 and 270, and those turn the
    /// frame sideways and swap width and height.
    /// </summary>
    public int DisplayWidth => Rotation % 180 == 90 ? Height : SquareWidth;
    public int DisplayHeight => Rotation % 180 == 90 ? SquareWidth : Height;

    public int OutWidth => Even(DisplayWidth);
    public int OutHeight => Even(DisplayHeight);

    /// <summary>
    /// Rounds down to an even number with a floor of 2, so 853 becomes 852 and 1 becomes 2.
    /// </summary>
    private static int Even(int v) => Math.Max(2, v - (v % 2));
}

public static class MediaProbe
{

    public static async Task<VideoInfo> ProbeAsync(string ffprobe, string path, CancellationToken ct)
    {
        // Asks for errors only, JSON output, and both the container and per-stream sections. The
        // cancellation token goes to the process run.
        var (code, json, err) = await ProcessRunner
            .RunTextAsync(ffprobe,
                new[] { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path },
                ct)
            .ConfigureAwait(false);

        // A nonzero exit code or empty output is a failure, and ffprobe's trimmed error text
        // becomes the inner exception.
        if (code != 0 || string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("Không đọc được thông tin video.", new Exception(err.Trim()));
        }

        return Parse(json);
    }

    public static VideoInfo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        JsonElement? video = null;
        var hasAudio = false;
        var audioCodec = "";
        // Attached pictures such as cover art are skipped. After the first video stream is taken,
        // later video streams are ignored, and only the first audio stream's codec is kept.
        if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in streams.EnumerateArray())
            {
                var type = Str(s, "codec_type");
                if (type == "video" && video == null && !IsAttachedPic(s))
                {
                    video = s;
                }
                else if (type == "audio" && !hasAudio)
                {
                    hasAudio = true;
                    audioCodec = Str(s, "codec_name");
                }
            }
        }

        var formatDuration = 0.0;
        var startTime = 0.0;
        if (root.TryGetProperty("format", out var fmt))
        {
            formatDuration = Dbl(Str(fmt, "duration"));
            startTime = Dbl(Str(fmt, "start_time"));
        }

        // With no usable video stream the result is audio-only, with stream index -1, zero size
        // and a frame rate of "30".
        if (video == null)
        {
            return new VideoInfo(false, -1, 0, 0, 0, "30", 30, formatDuration, "", hasAudio, audioCodec);
        }

        var v = video.Value;
        // Prefers the average frame rate, then r_frame_rate, then "30". ValidFps rejects rates
        // outside 1..240 and unparsable values such as "0/0".
        var fps = ValidFps(Str(v, "avg_frame_rate"))
                  ?? ValidFps(Str(v, "r_frame_rate"))
                  ?? "30";
        // The container duration wins, and the stream's own duration is used only when the
        // container reports none.
        var duration = formatDuration > 0 ? formatDuration : Dbl(Str(v, "duration"));
        var vduration = Dbl(Str(v, "duration"));
        // When the stream has no duration, its DURATION tag is read as H:MM:SS, so "00:01:30.500"
        // gives 90.5.
        if (vduration <= 0 && v.TryGetProperty("tags", out var tags))
        {
            vduration = Clock(Str(tags, "DURATION"));
        }
        var vstart = Dbl(Str(v, "start_time"));
        // Video start relative to the container start, clamped at 0. For example, a stream start
        // of 1.5 with a container start of 0.5 gives 1.0.
        var voffset = vstart > startTime ? vstart - startTime : 0;
        return new VideoInfo(
            true,
            Int(v, "index"),
            Int(v, "width"),
            Int(v, "height"),
            Rotation(v),
            fps,
            FpsToDouble(fps),
            duration,
            Str(v, "codec_name"),
            hasAudio,
            audioCodec,
            Ratio(Str(v, "sample_aspect_ratio")),
            vduration,
            voffset);
    }

    /// <summary>
    /// Parses "num:den". A malformed, zero or negative part yields 1.0, so a value such as "0:1"
    /// falls back to square pixels.
    /// </summary>
    public static double Ratio(string s)
    {
        var p = s.Split(':');
        return p.Length == 2
               && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)
               && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den)
               && num > 0
               && den > 0
            ? num / den
            : 1.0;
    }

    /// <summary>
    /// Only an exact three-part clock string is converted, and anything else gives 0.
    /// </summary>
    private static double Clock(string s)
    {
        var p = s.Split(':');
        return p.Length == 3 ? Dbl(p[0]) * 3600 + Dbl(p[1]) * 60 + Dbl(p[2]) : 0;
    }

    /// <summary>
    /// "30000/1001" gives about 29.97, and a plain number is parsed directly. "30/0" fails the
    /// fraction test and then also fails the plain parse, giving 0.
    /// </summary>
    public static double FpsToDouble(string fps)
    {
        var p = fps.Split('/');
        if (p.Length == 2
            && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
            && b > 0)
        {
            return a / b;
        }

        return double.TryParse(fps, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private static string? ValidFps(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        var v = FpsToDouble(s);
        return v >= 1 && v <= 240 ? s : null;
    }

    /// <summary>
    /// The first side-data entry with a rotation is used, and the "rotate" tag is read only if that
    /// gives 0. The result is rounded and wrapped into 0..359, so -90 becomes 270.
    /// </summary>
    private static int Rotation(JsonElement v)
    {
        var deg = 0.0;
        if (v.TryGetProperty("side_data_list", out var side) && side.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in side.EnumerateArray())
            {
                if (item.TryGetProperty("rotation", out var r))
                {
                    deg = r.ValueKind == JsonValueKind.Number
                        ? r.GetDouble()
                        : Dbl(r.GetString() ?? "0");
                    break;
                }
            }
        }

        if (deg == 0 && v.TryGetProperty("tags", out var tags))
        {
            deg = Dbl(Str(tags, "rotate"));
        }

        return ((int)Math.Round(deg) % 360 + 360) % 360;
    }

    private static bool IsAttachedPic(JsonElement s) =>
        s.TryGetProperty("disposition", out var d)
        && d.TryGetProperty("attached_pic", out var a)
        && a.ValueKind == JsonValueKind.Number
        && a.GetInt32() == 1;

    /// <summary>
    /// Non-string values are rendered as their JSON text, so numeric fields still parse later. A
    /// missing property gives "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString() : "";

    /// <summary>
    /// A missing, non-numeric or out-of-int-range value gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    private static double Dbl(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
}

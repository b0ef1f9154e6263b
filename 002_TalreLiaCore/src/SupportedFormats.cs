using System.IO;

namespace TalreLia.Core;

/// <summary>Which files "Thêm video" and drag and drop take.</summary>
public static class SupportedFormats
{
    private static readonly HashSet<string> Video = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".asf", ".webm", ".flv", ".mpg", ".mpeg",
        ".ts", ".mts", ".m2ts", ".3gp", ".3g2", ".ogv", ".vob", ".mxf", ".dv"
    };

    private static readonly HashSet<string> NotVideo = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff", ".heic", ".ico", ".svg",
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".opus", ".wma",
        ".txt", ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".json", ".xml", ".ini", ".log", ".srt", ".ass",
        ".zip", ".rar", ".7z", ".gz", ".tar", ".exe", ".dll", ".msi", ".bat", ".lnk"
    };

    /// <summary>A video smaller than this cannot hold a moving picture worth blurring.</summary>
    private const long MinProbeSize = 4 * 1024;

    /// <summary>Still-image codecs: a single frame of one of these is a picture, not a video.</summary>
    private static readonly HashSet<string> ImageCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "mjpeg", "jpeg2000", "bmp", "webp", "gif", "tiff", "apng"
    };

    public static string DialogFilter { get; } =
        "Video|" + string.Join(";", Video.Select(e => "*" + e)) + "|Tất cả file|*.*";

    public static bool IsSupported(string path) => Video.Contains(Path.GetExtension(path));

    public static bool ShouldProbe(string path, long size) =>
        size >= MinProbeSize && !NotVideo.Contains(Path.GetExtension(path));

    public static bool IsMovingVideo(VideoInfo info) =>
        info.HasVideo && info.Duration > 0
        && !(ImageCodecs.Contains(info.VideoCodec) && (info.VideoDuration > 0 ? info.VideoDuration : info.Duration) * info.FpsValue < 2);
}

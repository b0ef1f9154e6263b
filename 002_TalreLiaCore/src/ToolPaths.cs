using System.IO;

namespace TalreLia.Core;

/// <summary>
/// Where ffmpeg, ffprobe and the face model are: the tools beside the program (the Windows
/// install ships them there) or else on the PATH, the model under models/.
/// </summary>
public sealed record ToolPaths(string Ffmpeg, string Ffprobe, string ModelPath)
{
    public static ToolPaths Resolve(string baseDir)
    {
        string model = Path.Combine(baseDir, "models", "face_detection_yunet_2023mar.onnx");
        if (!File.Exists(model))
            throw new FileNotFoundException("Thiếu model nhận diện khuôn mặt (models/face_detection_yunet_2023mar.onnx).", model);
        return new ToolPaths(Find(baseDir, "ffmpeg"), Find(baseDir, "ffprobe"), model);
    }

    private static string Find(string baseDir, string name)
    {
        string exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        string? path = new[] { baseDir }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(dir => Path.Combine(dir, exe))
            .FirstOrDefault(File.Exists);
        return path ?? throw new FileNotFoundException($"Không tìm thấy {exe}. Hãy đặt {exe} cạnh chương trình hoặc cài ffmpeg.", exe);
    }
}

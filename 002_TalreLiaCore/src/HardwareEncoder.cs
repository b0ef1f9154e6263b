using System.Collections.Concurrent;

namespace TalreLia.Core;

/// <summary>Whether ffmpeg can really encode with AMD's h264_amf on this machine.</summary>
public static class HardwareEncoder
{
    private static readonly ConcurrentDictionary<string, Task<bool>> Known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Encodes one small frame with h264_amf to the null muxer; the answer is kept for each
    /// ffmpeg path, so the test runs once.
    /// </summary>
    public static Task<bool> IsAmfAvailableAsync(string ffmpeg) => Known.GetOrAdd(ffmpeg, async exe =>
    {
        try
        {
            var (code, _, _) = await ProcessRunner.RunTextAsync(exe,
                new[] { "-v", "error", "-nostdin", "-f", "lavfi", "-i", "color=c=black:s=256x256:d=0.1",
                        "-frames:v", "1", "-c:v", "h264_amf", "-f", "null", "-" }, CancellationToken.None).ConfigureAwait(false);
            return code == 0;
        }
        catch { return false; }
    });
}

/*
 * Runs an end-to-end check of the toolchain and returns true only if every stage succeeds, writing
 * a timestamped log either way. It resolves the ffmpeg, ffprobe and model paths, runs the face
 * detector once, and applies each effect to a noise image. It then generates a short synthetic
 * clip, processes it twice with VideoProcessor and checks each output with ffprobe. Any exception
 * marks the run as failed, and neither the temp-folder cleanup nor the log write can throw out of
 * the method.
 */
using System;
using System.IO;
using System.Text;
using OpenCvSharp;

namespace TalreLia.Core;

public static class SelfTest
{
    public static async Task<bool> RunAsync(string baseDir, string logPath)
    {
        var log = new StringBuilder();
        void L(string s) => log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {s}");

        bool ok = true;
        var ct = CancellationToken.None;
        string tmp = Path.Combine(Path.GetTempPath(), "TalreLia_selftest_" + Guid.NewGuid().ToString("N"));
        try
        {
            // FileInfo.Length throws when a resolved path does not exist, so a missing tool fails
            // the run through the catch below.
            var tools = ToolPaths.Resolve(baseDir);
            L($"ffmpeg FOUND ({new FileInfo(tools.Ffmpeg).Length} bytes)");
            L($"ffprobe FOUND ({new FileInfo(tools.Ffprobe).Length} bytes)");
            L($"model FOUND ({new FileInfo(tools.ModelPath).Length} bytes)");

            using (var fd = new FaceDetector(tools.ModelPath))
            using (var blank = new Mat(360, 640, MatType.CV_8UC3, Scalar.All(128)))
            {
                // This only checks that inference runs; the detection count on a uniform grey
                // frame is logged, not asserted.
                var det = fd.Detect(blank, 0.6f, 0.3f);
                L($"model inference OK, detections on blank frame = {det.Count}");
            }

            using (var img = new Mat(200, 200, MatType.CV_8UC3))
            {
                Cv2.Randu(img, Scalar.All(0), Scalar.All(255));
                // Every effect is drawn over the same box with otherwise default options, and
                // success means none of them threw.
                foreach (EffectType e in Enum.GetValues<EffectType>())
                    EffectRenderer.Apply(img, new[] { new BoxF(40, 40, 100, 100) }, new BlurOptions { Effect = e });
                L("effects OK (5/5)");
            }

            Directory.CreateDirectory(tmp);
            string src = Path.Combine(tmp, "sample.mkv");
            (int code, _, string err) = await ProcessRunner.RunTextAsync(tools.Ffmpeg,
                new[] { "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=25",
                        "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100",
                        "-t", "2", "-c:v", "mpeg4", "-q:v", "5", "-c:a", "aac", src }, ct);
            if (code != 0) throw new InvalidOperationException("Không tạo được video mẫu: " + err);
            L("sample.mkv created");

            bool amf = await HardwareEncoder.IsAmfAvailableAsync(tools.Ffmpeg);
            L("GPU encoder (AMF): " + (amf ? "available" : "not available, using x264"));

            var proc = new VideoProcessor(tools);
            // There are two passes, Blur with the hardware encoder requested and SoftEllipse with
            // libx264 forced. Outputs go into the temp folder, so the finally block removes them.
            foreach ((EffectType effect, bool useHw) in new[] { (EffectType.Blur, true), (EffectType.SoftEllipse, false) })
            {
                string output = await proc.ProcessAsync(src, tmp,
                    new BlurOptions { Effect = effect, Quality = Quality.Low, UseHardwareEncoder = useHw }, null, ct);
                var info = await MediaProbe.ProbeAsync(tools.Ffprobe, output, ct);
                // A pass requires H.264 video with an AAC track, at least 1.5 of the 2 generated
                // seconds, and the sample's 640x360 size.
                bool pass = info.VideoCodec == "h264" && info.HasAudio &&
                            info.AudioCodec == "aac" && info.Duration >= 1.5 &&
                            info.OutWidth == 640 && info.OutHeight == 360;
                L($"{effect} ({(useHw && amf ? "h264_amf" : "libx264")}): {Path.GetFileName(output)} v={info.VideoCodec} a={info.AudioCodec} {info.Width}x{info.Height} {info.Duration:0.00}s size={new FileInfo(output).Length} → {(pass ? "PASS" : "FAIL")}");
                ok &= pass;
            }
        }
        catch (Exception ex)
        {
            ok = false;
            L("ERROR " + ex);
        }
        finally
        {
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }

        L(ok ? "SELFTEST PASS" : "SELFTEST FAIL");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.WriteAllText(logPath, log.ToString(), new UTF8Encoding(true));
        }
        catch { }
        return ok;
    }
}

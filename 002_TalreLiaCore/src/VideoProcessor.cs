/*
 * Produces an MP4 with faces obscured, and renders a one-frame PNG preview of the same effect.
 * ProcessAsync validates the input and picks the encoder. ProcessCoreAsync streams raw
 * 3-byte-per-pixel frames out of one ffmpeg process, runs detection, tracking and EffectRenderer
 * on each, and pipes them into a second ffmpeg writing a .part file. That file is probed and
 * renamed only after both processes finish cleanly; otherwise both are killed and the partial file
 * is deleted.
 */
using System.IO;
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace TalreLia.Core;

public sealed class VideoProcessor
{
    private readonly ToolPaths _tools;

    public VideoProcessor(ToolPaths tools)
    {
        _tools = tools;
    }

    /// <summary>
    /// Process a video: decode → detect → blur → encode MP4 (H.264 + AAC).
    /// If the hardware encoder (h264_amf) fails, retries once with libx264.
    /// </summary>
    public async Task<string> ProcessAsync(string input, string outputDir, BlurOptions opt, IProgress<double>? progress, CancellationToken ct)
    {
        if (!File.Exists(input))
            throw new FileNotFoundException("Không tìm thấy video nguồn.", input);
        VideoInfo info = await MediaProbe.ProbeAsync(_tools.Ffprobe, input, ct).ConfigureAwait(false);
        if (!info.HasVideo || info.Width <= 0 || info.Height <= 0)
            throw new InvalidDataException("File không có luồng hình hợp lệ.");

        // The AMF probe runs only when hardware encoding is requested; otherwise there is a single
        // libx264 attempt with no fallback.
        bool hw = opt.UseHardwareEncoder && await HardwareEncoder.IsAmfAvailableAsync(_tools.Ffmpeg).ConfigureAwait(false);
        if (!hw)
            return await ProcessCoreAsync(input, outputDir, opt, info, false, progress, ct).ConfigureAwait(false);
        try
        {
            return await ProcessCoreAsync(input, outputDir, opt, info, true, progress, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException) when (!ct.IsCancellationRequested)
        {
            // Only InvalidOperationException, raised when the encoder exits non-zero or stops
            // taking input, triggers the libx264 retry. InvalidDataException failures propagate,
            // and once cancellation is requested no retry happens. Progress resets because the
            // retry starts from frame zero.
            progress?.Report(0);
            return await ProcessCoreAsync(input, outputDir, opt, info, false, progress, ct).ConfigureAwait(false);
        }
    }

    private async Task<string> ProcessCoreAsync(string input, string outputDir, BlurOptions opt, VideoInfo info, bool hwEncoder, IProgress<double>? progress, CancellationToken ct)
    {
        // With the hardware encoder, detection gets half the cores clamped to 2..6 (16 cores give
        // 6, 2 cores give 2); with libx264 it always gets 2.
        FaceDetector.SetThreads(hwEncoder ? Math.Clamp(Environment.ProcessorCount / 2, 2, 6) : 2);

        Directory.CreateDirectory(outputDir);
        string output = OutputNamer.Build(outputDir, input, DateTime.Now);
        string tmp = output + ".part";

        int w = info.OutWidth, h = info.OutHeight;
        // checked makes an overflowing frame size throw OverflowException rather than size a wrong
        // buffer; 1920x1080 gives 6,220,800 bytes.
        int frameBytes = checked(w * h * 3);
        // For example, 10 s at 25 fps gives 250 frames. If duration or fps is unknown the value is
        // 0, which disables both progress reports and the 90% truncation check.
        double totalFrames = (info.VideoDuration > 0 ? info.VideoDuration : info.Duration) * info.FpsValue;

        using var detector = new FaceDetector(_tools.ModelPath);
        var tracker = new FaceTracker(opt.HoldFrames);
        using var dec = new PipedProcess(_tools.Ffmpeg, FfmpegArgs.Decode(input, info), false, true);
        using var enc = new PipedProcess(_tools.Ffmpeg, FfmpegArgs.Encode(input, tmp, info, opt, hwEncoder), true, false);
        // Killing both processes breaks any pending pipe read or write instead of leaving it
        // blocked.
        using var reg = ct.Register(() => { dec.Kill(); enc.Kill(); });

        // 3-frame round-robin: flushing frame N while N+1 reads and N+2 blurs.
        var ring = new byte[3][];
        for (int i = 0; i < ring.Length; i++) ring[i] = new byte[frameBytes];
        using var mat = new Mat(h, w, MatType.CV_8UC3);
        Stream decOut = dec.Process.StandardOutput.BaseStream;
        Stream encIn = enc.Process.StandardInput.BaseStream;

        int slot = 0;
        long decoded = 0;
        bool done = false;
        // Above 31 fps, detection runs on every other frame and the last tracked boxes are reused
        // in between, so 60 fps input is detected 30 times a second.
        int detectEvery = info.FpsValue > 31 ? 2 : 1;
        IReadOnlyList<BoxF> tracked = Array.Empty<BoxF>();
        var writing = Task.CompletedTask;

        async Task AwaitWriteAsync()
        {
            // Bounded wait: if the encoder stops reading its input, fail fast instead of hanging.
            try { await writing.ConfigureAwait(false); }
            catch (IOException)
            {
                // When cancellation killed the encoder, this throws OperationCanceledException
                // instead, so ProcessAsync does not mistake it for an encoder fault and retry.
                ct.ThrowIfCancellationRequested();
                try { if (enc.Process.WaitForExit(5000)) enc.Process.WaitForExit(); } catch { }
                throw new InvalidOperationException("Bộ mã hoá MP4 dừng bất thường.", new Exception(enc.ErrorTail));
            }
        }

        try
        {
            Task<int> readTask = decOut.ReadAtLeastAsync(ring[0], frameBytes, throwOnEndOfStream: false, cancellationToken: ct).AsTask();
            while (await readTask.ConfigureAwait(false) >= frameBytes)
            {
                byte[] buf = ring[slot];
                // The next read fills the following slot, whose earlier write was already awaited,
                // while the previous slot may still be writing. With three buffers, reading,
                // processing and writing never share one.
                slot = (slot + 1) % ring.Length;
                readTask = decOut.ReadAtLeastAsync(ring[slot], frameBytes, throwOnEndOfStream: false, cancellationToken: ct).AsTask();

                Marshal.Copy(buf, 0, mat.Data, frameBytes);
                // Detection keeps anything above the lower continue threshold, while the tracker
                // needs ScoreThreshold to open a track (0.60 and 0.45 at the default sensitivity
                // 6).
                if (decoded % detectEvery == 0)
                    tracked = tracker.Update(detector.Detect(mat, opt.ContinueThreshold, 0.3f), opt.ScoreThreshold);
                if (tracked.Count > 0)
                {
                    EffectRenderer.Apply(mat, tracked, opt);
                    Marshal.Copy(mat.Data, buf, 0, frameBytes);
                }

                // Only one write is in flight at a time, so frames reach the encoder in order.
                await AwaitWriteAsync().ConfigureAwait(false);
                writing = encIn.WriteAsync(buf.AsMemory(0, frameBytes), ct).AsTask();
                decoded++;

                if (progress != null && totalFrames >= 1 && decoded % 5 == 0)
                    progress.Report(Math.Min(0.99, decoded / totalFrames));
            }

            await AwaitWriteAsync().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (decoded == 0)
                throw new InvalidDataException("Không đọc được khung hình nào.", new Exception(dec.ErrorTail));
            // Closing stdin tells the encoder its input has ended; without it the encoder would
            // keep waiting and the exit wait below would hang.
            enc.Process.StandardInput.Close();
            await dec.Process.WaitForExitAsync(ct).ConfigureAwait(false);
            await enc.Process.WaitForExitAsync(ct).ConfigureAwait(false);

            if (enc.Process.ExitCode != 0)
                throw new InvalidOperationException("Mã hoá MP4 thất bại.", new Exception(enc.ErrorTail));
            // A failing decoder is tolerated when at least 90% of expected frames arrived; with
            // 250 expected, 225 or more decoded is accepted.
            if (dec.Process.ExitCode != 0 && decoded < totalFrames * 0.9)
                throw new InvalidDataException("Video nguồn bị lỗi giữa chừng.", new Exception(dec.ErrorTail));

            VideoInfo outInfo = await MediaProbe.ProbeAsync(_tools.Ffprobe, tmp, ct).ConfigureAwait(false);
            if (!outInfo.HasVideo || outInfo.VideoCodec != "h264" || outInfo.Duration <= 0)
                throw new InvalidDataException("File MP4 xuất ra không hợp lệ.");

            // The final name appears only after the .part file probes as H.264 with a positive
            // duration, and the cap of 0.99 above leaves 1.0 for this point.
            File.Move(tmp, output);
            done = true;
            progress?.Report(1.0);
            return output;
        }
        finally
        {
            if (!done)
            {
                dec.Kill();
                enc.Kill();
                TryDelete(tmp);
            }
        }
    }

    public async Task<PreviewResult> RenderPreviewAsync(string input, BlurOptions opt, CancellationToken ct)
    {
        VideoInfo info = await MediaProbe.ProbeAsync(_tools.Ffprobe, input, ct).ConfigureAwait(false);
        if (!info.HasVideo)
            throw new InvalidDataException("File không có luồng hình hợp lệ.");
        int w = info.OutWidth, h = info.OutHeight;
        int bytes = w * h * 3;
        // A third of the way in, so dark intros and cover frames don't pose the sample.
        double at = info.Duration > 1.0 ? info.Duration / 3.0 : (info.Duration <= 0 ? 3 : 0);
        (_, byte[] raw, string err) = await ProcessRunner.RunBytesAsync(_tools.Ffmpeg, FfmpegArgs.PreviewFrame(input, info, at), ct).ConfigureAwait(false);
        // If a nonzero seek yields less than one full frame, for example 3 s into a clip of
        // unknown and shorter length, the frame is taken from the start instead.
        if (raw.Length < bytes && at > 0)
            (_, raw, err) = await ProcessRunner.RunBytesAsync(_tools.Ffmpeg, FfmpegArgs.PreviewFrame(input, info, 0), ct).ConfigureAwait(false);
        if (raw.Length < bytes)
            throw new InvalidDataException("Không lấy được khung hình.", new Exception(err.Trim()));

        using var mat = new Mat(h, w, MatType.CV_8UC3);
        Marshal.Copy(raw, 0, mat.Data, bytes);
        using var detector = new FaceDetector(_tools.ModelPath);
        // The preview uses the thorough detector at the start-track threshold with no tracker, and
        // the returned face count is the raw detection count.
        var dets = detector.DetectThorough(mat, opt.ScoreThreshold, 0.3f);
        EffectRenderer.Apply(mat, dets.Select(d => d.Box), opt);

        double scale = Math.Min(1.0, 960.0 / Math.Max(w, h)); // downscale the PNG for faster UI transfer
        using var disp = new Mat();
        // For example, 1920x1080 becomes 960x540 with area interpolation, while 640x360 is copied
        // unchanged.
        if (scale < 1) Cv2.Resize(mat, disp, new OpenCvSharp.Size((int)(w * scale), (int)(h * scale)), 0, 0, InterpolationFlags.Area);
        else mat.CopyTo(disp);

        Cv2.ImEncode(".png", disp, out byte[] png);
        return new PreviewResult(png, dets.Count);
    }

    private static void TryDelete(string path)
    {
        // The loop makes up to five attempts 200 ms apart and stops at the first success; a fifth
        // failure is ignored.
        for (int i = 0; i < 5; i++)
        {
            try { if (File.Exists(path)) File.Delete(path); break; } catch { Thread.Sleep(200); }
        }
    }
}

public sealed record PreviewResult(byte[] Png, int FaceCount);

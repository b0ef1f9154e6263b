using System.Linq;
using System.Runtime.InteropServices;
using OpenCvSharp.Dnn;

namespace TalreLia.Core
{
    /// <summary>
    /// Runs a YuNet-style ONNX face model (cls/obj/bbox outputs at strides 8/16/32)
    /// via OpenCvSharp.Dnn, with multi-scale detection.
    /// </summary>
    public sealed class FaceDetector : System.IDisposable
    {
        private static readonly int[] Strides = { 8, 16, 32 };
        /// <summary>
        /// Names are ordered as all cls, then all obj, then all bbox, so output k+3 and k+6 match
        /// stride k in DetectAt.
        /// </summary>
        private static readonly string[] OutNames = Strides
            .Select(s => $"cls_{s}").Concat(Strides.Select(s => $"obj_{s}")).Concat(Strides.Select(s => $"bbox_{s}")).ToArray();

        private readonly Net _net;
        private long _calls;

        static FaceDetector()
        {
            // Every detector in the process starts with two OpenCV threads; SetThreads changes
            // this for the whole process.
            SetThreads(2);
        }

        /// <summary>Set OpenCV's internal thread count.</summary>
        public static void SetThreads(int n) => OpenCvSharp.Cv2.SetNumThreads(System.Math.Clamp(n, 1, System.Environment.ProcessorCount));

        public FaceDetector(string modelPath)
        {
            if (!System.IO.File.Exists(modelPath)) throw new System.IO.FileNotFoundException("Thiếu model nhận diện khuôn mặt.", modelPath);
            _net = CvDnn.ReadNetFromOnnx(modelPath) ?? throw new System.IO.InvalidDataException("Không tải được model nhận diện khuôn mặt.");
            var outs = _net.GetUnconnectedOutLayersNames().Where(n => !string.IsNullOrEmpty(n)).ToHashSet();
            // Every cls/obj/bbox output for each stride must exist, otherwise Forward would fail
            // later at its first call.
            if (!OutNames.All(outs.Contains))
                throw new System.IO.InvalidDataException("Model nhận diện khuôn mặt không đúng định dạng.");
        }

        /// <summary>Main inference size: half the longer side, clamped to 640..1280.</summary>
        public static int MainSide(int w, int h) => System.Math.Clamp(System.Math.Max(w, h) / 2, 640, 1280);

        /// <summary>
        /// Per-frame face detection at the main inference size; every other frame also adds
        /// a large-only pass at a smaller size to recover big faces.
        /// </summary>
        public System.Collections.Generic.List<Detection> Detect(OpenCvSharp.Mat bgr, float scoreThreshold, float nmsIou = 0.3f)
        {
            var main = DetectAt(bgr, MainSide(bgr.Width, bgr.Height), scoreThreshold);
            // The counter counts calls on this instance, so the side pass runs on the 2nd, 4th and
            // later even-numbered calls.
            bool addSide = _calls++ % 2 == 1;   // alternate: half the frames skip the side pass
            if (addSide) main.AddRange(LargeOnly(bgr, scoreThreshold));
            return Merge(main, nmsIou);
        }

        /// <summary>Main + large-only pass on every frame.</summary>
        public System.Collections.Generic.List<Detection> DetectThorough(OpenCvSharp.Mat bgr, float scoreThreshold, float nmsIou = 0.3f)
        {
            var main = DetectAt(bgr, MainSide(bgr.Width, bgr.Height), scoreThreshold);
            main.AddRange(LargeOnly(bgr, scoreThreshold));
            return Merge(main, nmsIou);
        }

        /// <summary>Detect at 480px and keep only detections whose longer side would be at
        /// least 240px at the main pass' scale.</summary>
        private System.Collections.Generic.List<Detection> LargeOnly(OpenCvSharp.Mat bgr, float scoreThreshold)
        {
            // For a 3840px frame the main side is 1280 and sMain is 1/3, so only boxes of 720px or
            // more source pixels survive.
            float sMain = System.MathF.Min(1f, MainSide(bgr.Width, bgr.Height) / (float)System.Math.Max(bgr.Width, bgr.Height));
            float minSide = 240f / sMain;
            return DetectAt(bgr, 480, scoreThreshold)
                .Where(d => System.MathF.Max(d.Box.W, d.Box.H) >= minSide)
                .ToList();
        }

        private static System.Collections.Generic.List<Detection> Merge(System.Collections.Generic.List<Detection> list, float nmsIou)
        {
            var kept = new System.Collections.Generic.List<Detection>();
            // Greedy NMS: going from highest score down, the best box for each face is the one
            // kept.
            foreach (var d in list.OrderByDescending(x => x.Score))
            {
                if (!kept.Any(k =>
                {
                    if (BoxF.IoU(d.Box, k.Box) > nmsIou) return true;
                    // A kept box that mostly overlaps this one is the same face found at
                    // another scale.
                    float ix = System.MathF.Max(0, System.MathF.Min(d.Box.Right, k.Box.Right) - System.MathF.Max(d.Box.X, k.Box.X));
                    float iy = System.MathF.Max(0, System.MathF.Min(d.Box.Bottom, k.Box.Bottom) - System.MathF.Max(d.Box.Y, k.Box.Y));
                    // The 70%-of-smaller-box test also removes a small box nested inside a big
                    // one, where IoU stays low.
                    return ix * iy > 0.7f * System.MathF.Min(d.Box.Area, k.Box.Area);
                }))
                    kept.Add(d);
            }
            return kept;
        }

        /// <summary>
        /// Detect on a copy of the image downscaled so its longer side is at most
        /// <paramref name="longSide"/>; boxes are mapped back to source coordinates.
        /// </summary>
        private System.Collections.Generic.List<Detection> DetectAt(OpenCvSharp.Mat bgr, int longSide, float scoreThreshold)
        {
            int fw = bgr.Width, fh = bgr.Height;
            // The scale never goes above 1, so small frames are never upscaled.
            float s = System.MathF.Min(1f, longSide / (float)System.Math.Max(fw, fh));
            int rw = System.Math.Max(1, (int)System.Math.Round(fw * s));
            int rh = System.Math.Max(1, (int)System.Math.Round(fh * s));
            // Pad (black, top-left) to a multiple of 32 so the 8/16/32-stride grid covers
            // the whole image; boxes are clamped back into the image.
            int blobW = (rw + 31) / 32 * 32, blobH = (rh + 31) / 32 * 32;
            using OpenCvSharp.Mat padded = new OpenCvSharp.Mat(blobH, blobW, OpenCvSharp.MatType.CV_8UC3, OpenCvSharp.Scalar.All(0));
            using (OpenCvSharp.Mat small = new OpenCvSharp.Mat(padded, new OpenCvSharp.Rect(0, 0, rw, rh)))
                OpenCvSharp.Cv2.Resize(bgr, small, new OpenCvSharp.Size(rw, rh), 0, 0, OpenCvSharp.InterpolationFlags.Linear);

            using OpenCvSharp.Mat blob = CvDnn.BlobFromImage(padded, 1.0, new OpenCvSharp.Size(blobW, blobH), OpenCvSharp.Scalar.All(0), swapRB: false, crop: false);
            _net.SetInput(blob, "");
            var outs = OutNames.Select(_ => new OpenCvSharp.Mat()).ToArray();
            try
            {
                _net.Forward(outs, OutNames);
                var list = new System.Collections.Generic.List<Detection>();
                for (int k = 0; k < Strides.Length; k++)
                {
                    int stride = Strides[k];
                    // Each output is assumed to be a row-major grid of the padded blob at this
                    // stride; n is cut to the shortest buffer so a shape mismatch can't read out
                    // of range.
                    int cols = blobW / stride, rows = blobH / stride, cells = rows * cols;
                    float[] cls = Read(outs[k]), obj = Read(outs[k + Strides.Length]), bb = Read(outs[k + 2 * Strides.Length]);
                    int n = System.Math.Min(cells, System.Math.Min(cls.Length, System.Math.Min(obj.Length, bb.Length / 4)));
                    for (int i = 0; i < n; i++)
                    {
                        // The score is the geometric mean of the class and objectness values, each
                        // first clamped to 0..1.
                        float score = System.MathF.Sqrt(System.Math.Clamp(cls[i], 0, 1) * System.Math.Clamp(obj[i], 0, 1));
                        if (score < scoreThreshold) continue;
                        int r = i / cols, c = i % cols;
                        // The cell offset plus predicted delta, times the stride, gives the centre
                        // in blob pixels; width and height are stored as logs of stride units.
                        float cx = (c + bb[i * 4]) * stride, cy = (r + bb[i * 4 + 1]) * stride;
                        float w = System.MathF.Exp(bb[i * 4 + 2]) * stride, h = System.MathF.Exp(bb[i * 4 + 3]) * stride;
                        float x1 = System.Math.Clamp((cx - w / 2) / s, 0, fw);
                        float y1 = System.Math.Clamp((cy - h / 2) / s, 0, fh);
                        float x2 = System.Math.Clamp((cx + w / 2) / s, 0, fw);
                        float y2 = System.Math.Clamp((cy + h / 2) / s, 0, fh);
                        // Boxes that collapse below 2px after clamping to the frame are dropped.
                        if (x2 - x1 < 2 || y2 - y1 < 2) continue;
                        list.Add(new Detection(new BoxF(x1, y1, x2 - x1, y2 - y1), score));
                    }
                }
                return list;
            }
            finally { foreach (var o in outs) o.Dispose(); }
        }

        private static float[] Read(OpenCvSharp.Mat m)
        {
            // The whole output tensor is copied as floats; this assumes a contiguous CV_32F Mat.
            float[] data = new float[(int)m.Total()];
            Marshal.Copy(m.Data, data, 0, data.Length);
            return data;
        }

        public void Dispose() => _net.Dispose();
    }
}

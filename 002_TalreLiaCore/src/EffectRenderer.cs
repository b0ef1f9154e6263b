/*
 * Obscures faces in a video frame in place by drawing one chosen effect over each box. Apply
 * enlarges each box by the expand ratio, turns it into a pixel rectangle for the frame's size,
 * skips very small rectangles and picks the effect from the options. Blur and SoftEllipse share
 * FastBlur, Pixelate shrinks and re-enlarges the region, and Solid and EyeBar fill rectangles. The
 * region Mats are views of the frame, so writing into them changes the frame itself.
 */
namespace TalreLia.Core
{
    public static class EffectRenderer
    {
        public static void Apply(OpenCvSharp.Mat frame, System.Collections.Generic.IEnumerable<BoxF> boxes, BlurOptions opt)
        {
            foreach (BoxF b in boxes)
            {
                PixelRect pr = b.Expand(opt.ExpandRatio).ToPixelRect(frame.Width, frame.Height);
                // Rectangles under 4px on either side get no effect, which also keeps the shorter
                // side used as a divisor in Pixelate and FastBlur above zero.
                if (pr.Width < 4 || pr.Height < 4) continue;
                OpenCvSharp.Rect roiRect = new OpenCvSharp.Rect(pr.X, pr.Y, pr.Width, pr.Height);
                switch (opt.Effect)
                {
                    case EffectType.Blur: BlurRect(frame, roiRect, opt.Strength); break;
                    case EffectType.Pixelate: Pixelate(frame, roiRect, opt.Strength); break;
                    case EffectType.Solid:
                        // The Scalar is given in blue, green, red order to match OpenCV's BGR
                        // channels, and a thickness of -1 fills the rectangle.
                        OpenCvSharp.Cv2.Rectangle(frame, roiRect, new OpenCvSharp.Scalar(opt.SolidB, opt.SolidG, opt.SolidR), -1);
                        break;
                    case EffectType.EyeBar: EyeBar(frame, roiRect, opt.Strength); break;
                    case EffectType.SoftEllipse: SoftEllipse(frame, roiRect, opt.Strength); break;
                }
            }
        }

        /// <summary>
        /// Gaussian kernel sizes must be odd, so even values are bumped up by one and the result is
        /// at least 3: 8 gives 9, and 1 gives 3.
        /// </summary>
        private static int Odd(int v) => System.Math.Max(3, v % 2 == 0 ? v + 1 : v);

        /// <summary>
        /// Gaussian blur whose sigma scales with the region size. Regions whose shorter side
        /// exceeds 72px are downscaled, blurred and scaled back; smaller ones are blurred directly.
        /// </summary>
        internal static void FastBlur(OpenCvSharp.Mat roi, Strength s)
        {
            int minDim = System.Math.Min(roi.Width, roi.Height);
            // Sigma is a fraction of the shorter side, so the blur looks the same relative to face
            // size: a 200px face at Medium gets sigma 22.
            double frac = s switch { Strength.Light => 0.07, Strength.Strong => 0.16, _ => 0.11 };
            double sigma = System.Math.Max(1.0, minDim * frac);

            const int CoarseMaxDim = 72;
            // A 200x300 region gives scale 0.36 and a 72x108 coarse copy, while a region whose
            // shorter side is at most 72 keeps scale 1 and takes the direct branch.
            double scale = System.Math.Min(1.0, (double)CoarseMaxDim / minDim);
            if (scale < 1.0)
            {
                int cw = System.Math.Max(2, (int)System.Math.Round(roi.Width * scale));
                int ch = System.Math.Max(2, (int)System.Math.Round(roi.Height * scale));
                using OpenCvSharp.Mat coarse = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.Resize(roi, coarse, new OpenCvSharp.Size(cw, ch), 0, 0, OpenCvSharp.InterpolationFlags.Area);
                // The sigma is recomputed at the coarse size. For a 200px side at Medium it is 72
                // × 0.11 = 7.92, and the kernel is Odd(ceil(47.52)) = 49, spanning about three
                // sigma on each side.
                double cs = System.Math.Max(1.0, minDim * scale * frac);
                int k = Odd((int)System.Math.Ceiling(cs * 6));
                OpenCvSharp.Cv2.GaussianBlur(coarse, coarse, new OpenCvSharp.Size(k, k), cs, 0, OpenCvSharp.BorderTypes.Reflect101);
                // A second pass at the same sigma acts like one pass with sigma times √2, which
                // gives Strong a wider blur.
                if (s == Strength.Strong)
                    OpenCvSharp.Cv2.GaussianBlur(coarse, coarse, new OpenCvSharp.Size(k, k), cs, 0, OpenCvSharp.BorderTypes.Reflect101);
                using OpenCvSharp.Mat back = new OpenCvSharp.Mat();
                OpenCvSharp.Cv2.Resize(coarse, back, new OpenCvSharp.Size(roi.Width, roi.Height), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
                // CopyTo writes the result into roi's own pixels, so a frame view passed in by
                // BlurRect updates the frame.
                back.CopyTo(roi);
            }
            else
            {
                int k = Odd((int)System.Math.Ceiling(sigma * 6));
                OpenCvSharp.Cv2.GaussianBlur(roi, roi, new OpenCvSharp.Size(k, k), sigma, 0, OpenCvSharp.BorderTypes.Reflect101);
            }
        }

        private static void BlurRect(OpenCvSharp.Mat frame, OpenCvSharp.Rect r, Strength s)
        {
            using OpenCvSharp.Mat roi = new OpenCvSharp.Mat(frame, r);
            FastBlur(roi, s);
        }

        private static void Pixelate(OpenCvSharp.Mat frame, OpenCvSharp.Rect r, Strength s)
        {
            int blocks = s switch { Strength.Light => 14, Strength.Strong => 6, _ => 9 };
            using OpenCvSharp.Mat roi = new OpenCvSharp.Mat(frame, r);
            int mn = System.Math.Min(r.Width, r.Height);
            // Block counts are set for the shorter side, and the longer side gets proportionally
            // more: a 300x200 region at Medium gives 13x9 blocks.
            int bw = System.Math.Max(1, r.Width * blocks / mn);
            // Integer division rounds down: 300 × 9 / 200 = 13.
            int bh = System.Math.Max(1, r.Height * blocks / mn);
            using OpenCvSharp.Mat small = new OpenCvSharp.Mat();
            OpenCvSharp.Cv2.Resize(roi, small, new OpenCvSharp.Size(bw, bh), 0, 0, OpenCvSharp.InterpolationFlags.Area);
            using OpenCvSharp.Mat big = new OpenCvSharp.Mat();
            // Nearest-neighbour upscaling keeps hard block edges, and Area downscaling averages
            // each block.
            OpenCvSharp.Cv2.Resize(small, big, new OpenCvSharp.Size(r.Width, r.Height), 0, 0, OpenCvSharp.InterpolationFlags.Nearest);
            big.CopyTo(roi);
        }

        private static void EyeBar(OpenCvSharp.Mat frame, OpenCvSharp.Rect r, Strength s)
        {
            double frac = s switch { Strength.Light => 0.18, Strength.Strong => 0.30, _ => 0.23 };
            int h = System.Math.Max(2, (int)(r.Height * frac));
            // The bar starts 30% of the way down the box. For a box 100px tall at Medium, h = 23
            // and top = r.Y + 30.
            int top = r.Y + (int)(r.Height * 0.30);
            // This trims the bar at the bottom of the frame, and nothing is drawn if it starts at
            // or below that edge.
            if (top + h > frame.Height) h = frame.Height - top;
            if (h <= 0) return;
            OpenCvSharp.Cv2.Rectangle(frame, new OpenCvSharp.Rect(r.X, top, r.Width, h), OpenCvSharp.Scalar.All(0), -1);
        }

        private static void SoftEllipse(OpenCvSharp.Mat frame, OpenCvSharp.Rect r, Strength s)
        {
            using OpenCvSharp.Mat roi = new OpenCvSharp.Mat(frame, r);
            using OpenCvSharp.Mat blurred = roi.Clone();
            FastBlur(blurred, s);
            // Build the soft mask at a capped resolution; it is Gaussian blurred and then
            // upscaled, so the edge stays smooth.
            const int MaxMaskSide = 128;
            // A 256x384 region gives ms = 0.5 and a 128x192 mask.
            double ms = System.Math.Min(1.0, (double)MaxMaskSide / System.Math.Min(r.Width, r.Height));
            int mw = System.Math.Max(4, (int)System.Math.Round(r.Width * ms));
            int mh = System.Math.Max(4, (int)System.Math.Round(r.Height * ms));
            using OpenCvSharp.Mat mask = new OpenCvSharp.Mat(mh, mw, OpenCvSharp.MatType.CV_32FC1, OpenCvSharp.Scalar.All(0));
            OpenCvSharp.Point center = new OpenCvSharp.Point(mw / 2, mh / 2);
            // Semi-axes of 0.46 leave a margin inside the mask, so the feathered edge can fade out
            // before the region's border.
            OpenCvSharp.Size axes = new OpenCvSharp.Size(System.Math.Max(1, (int)(mw * 0.46)), System.Math.Max(1, (int)(mh * 0.46)));
            OpenCvSharp.Cv2.Ellipse(mask, center, axes, 0, 0, 360, OpenCvSharp.Scalar.All(1), -1, OpenCvSharp.LineTypes.AntiAlias);
            // The feather kernel is about an eighth of the mask's shorter side: 128 gives 16,
            // which Odd makes 17.
            int fb = Odd(System.Math.Max(3, System.Math.Min(mw, mh) / 8));
            OpenCvSharp.Cv2.GaussianBlur(mask, mask, new OpenCvSharp.Size(fb, fb), 0, 0, OpenCvSharp.BorderTypes.Reflect101);
            using OpenCvSharp.Mat maskBig = new OpenCvSharp.Mat();
            OpenCvSharp.Cv2.Resize(mask, maskBig, new OpenCvSharp.Size(r.Width, r.Height), 0, 0, OpenCvSharp.InterpolationFlags.Linear);
            using OpenCvSharp.Mat inv = new OpenCvSharp.Mat();
            // inv = 1 − mask, so at each pixel the two blend weights add up to 1.
            OpenCvSharp.Cv2.Subtract(OpenCvSharp.Scalar.All(1.0), maskBig, inv);
            using OpenCvSharp.Mat blended = new OpenCvSharp.Mat();
            // The blurred copy is weighted by the mask and the original by inv, so the center is
            // fully blurred and the corners keep the original pixels.
            OpenCvSharp.Cv2.BlendLinear(blurred, roi, maskBig, inv, blended);
            blended.CopyTo(roi);
        }
    }
}

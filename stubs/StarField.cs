// Stand-in: the sky that the stand-in cameras (DirectShow and TIS) look at. There is no camera
// here, so frames are generated: a dark, slightly noisy background with a few stars that drift a
// little from frame to frame and brighten with the exposure (and gain).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalviLor.Stubs
{
    public static class StarField
    {
        // x and y as fractions of the frame, and the peak in full-scale units per second of exposure.
        private static readonly double[,] Stars = { { 0.52, 0.51, 90 }, { 0.30, 0.35, 45 }, { 0.75, 0.70, 23 }, { 0.18, 0.80, 68 } };
        private const double StarSigma = 2.0;
        private static readonly Random Noise = new Random();
        private static int frameNumber;

        /// <summary>
        /// A width x height frame, row by row from the top, each value from 0 to 1 (full scale).
        /// The signal is the exposure in seconds times the gain factor.
        /// </summary>
        public static double[] Render(int width, int height, double signal)
        {
            int n = Interlocked.Increment(ref frameNumber);
            double[] values = new double[width * height];
            lock (Noise)
            {
                for (int i = 0; i < values.Length; i++)
                    values[i] = 0.005 + 0.01 * Noise.NextDouble();
            }
            // The drift is a slow wobble of about a pixel, as from seeing and tracking errors.
            double dx = Math.Sin(n / 10.0), dy = Math.Cos(n / 13.0);
            int reach = (int)(4 * StarSigma);
            for (int s = 0; s < Stars.GetLength(0); s++)
            {
                double cx = Stars[s, 0] * width + dx, cy = Stars[s, 1] * height + dy;
                double peak = Stars[s, 2] * signal;
                for (int y = Math.Max(0, (int)cy - reach); y <= Math.Min(height - 1, (int)cy + reach); y++)
                {
                    for (int x = Math.Max(0, (int)cx - reach); x <= Math.Min(width - 1, (int)cx + reach); x++)
                    {
                        double r2 = (x + 0.5 - cx) * (x + 0.5 - cx) + (y + 0.5 - cy) * (y + 0.5 - cy);
                        values[y * width + x] += peak * Math.Exp(-r2 / (2 * StarSigma * StarSigma));
                    }
                }
            }
            for (int i = 0; i < values.Length; i++)
                values[i] = Math.Min(1, values[i]);
            return values;
        }

        /// <summary>
        /// A 24-bit grey bitmap of the values.
        /// </summary>
        public static Bitmap ToBitmap(int width, int height, double[] values)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            byte[] bytes = new byte[data.Stride * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte v = (byte)(values[y * width + x] * 255);
                    int i = y * data.Stride + 3 * x;
                    bytes[i] = bytes[i + 1] = bytes[i + 2] = v;
                }
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}

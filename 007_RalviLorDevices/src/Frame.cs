using System;
using System.Drawing;

namespace RalviLor.Devices
{
    public class Frame
    {
        public ushort[] Pixels;
        public int Width;
        public int Height;

        public Frame(ushort[] framePixels, int frameWidth, int frameHeight)
        {
            Height = frameHeight;
            Width = frameWidth;
            Pixels = framePixels;
        }

        /// <summary>
        /// Builds a frame from a bitmap by averaging each pixel's bytes, so an RGB pixel becomes
        /// the mean of its three channels and an 8-bit pixel keeps its value.
        /// </summary>
        public Frame(Bitmap bitmap)
        {
            Height = bitmap.Height;
            Width = bitmap.Width;
            Pixels = BitmapToByteArray(bitmap);
        }

        /// <summary>
        /// Only the upper bounds are checked; a negative x or y falls through to the array index.
        /// </summary>
        public ushort GetPixel(int x, int y)
        {
            if (x >= Width || y >= Height)
            {
                throw new IndexOutOfRangeException("Pixel coordinate exceeds frame size.");
            }
            return Pixels[(y * Width + x)];
        }

        private static ushort[] BitmapToByteArray(Bitmap bitmap)
        {
            //Lock the bitmap's bits.
            System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            // The stride can be wider than Width times bytes per pixel, but the loop below reads
            // pixels as if rows were packed tightly.
            int numbytes = (bmpData.Stride) * bitmap.Height;
            byte[] bytedata1 = new byte[numbytes];

            //Copy the RGB values into the array.
            var name = bitmap.PixelFormat;
            var pal = bitmap.Palette;
            // Integer division gives 0 for formats under 8 bits per pixel, which would make the
            // average divide by zero.
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;

            System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, bytedata1, 0, numbytes);
            bitmap.UnlockBits(bmpData);
            ushort[] bytedata = new ushort[bitmap.Width * bitmap.Height];
            for (int i = 0; i < bytedata.Length; i++)
            {
                int tmp = 0;
                for (int j = 0; j < bytesPerPixel; j++)
                {
                    tmp += bytedata1[i * bytesPerPixel + j];
                }
                // Example: bytes 30, 60 and 90 sum to 180 and average to 60.
                bytedata[i] = (ushort)(tmp / bytesPerPixel);
            }

            return bytedata;
        }
    }
}

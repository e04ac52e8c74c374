/*
 * Models a camera and the frames it produces. Frame holds grey values in row-major order, built
 * either from a given array or by averaging the bytes of each pixel of a Bitmap. ICamera covers
 * starting and stopping a camera by id, its settings and saved configuration, the latest image as
 * a Bitmap and as a Frame, and flags for the controls it supports. VideoMode lists the pixel
 * formats, where several names share each value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RalviLor.Devices
{
    public class Frame
    {
        /// <summary>
        /// Row-major storage: the pixel at (x, y) sits at index y*Width + x.
        /// </summary>
        public ushort[] Pixels;
        public int Width, Height;
        
        /// <summary>
        /// Stores the array as given, without checking that its length equals
        /// frameWidth*frameHeight.
        /// </summary>
        public Frame(ushort[] framePixels, int frameWidth, int frameHeight)
        {
            Height = frameHeight;
            Width = frameWidth;
            Pixels = framePixels;
        }

        public Frame(Bitmap bitmap)
        {
            Height = bitmap.Height;
            Width = bitmap.Width;
            Pixels = BitmapToGreyValues(bitmap);
        }

        /// <summary>
        /// With Width 4, (1, 2) reads index 2*4 + 1 = 9; the bounds check only tests the upper
        /// limits.
        /// </summary>
        public ushort GetPixel(int x, int y)
        {
            if ((x >= Width) || (y >= Height))
            {
                throw new IndexOutOfRangeException("Pixel coordinate exceeds frame size.");
            }
            return Pixels[y*Width + x];
        }

        /// <summary>
        /// Each grey value is the mean of all bytes of a pixel, so values stay within 0 to 255. For
        /// 24-bit pixel bytes 30, 60, 90, att is 3, the sum is 180 and the result is 60.
        /// </summary>
        private static ushort[] BitmapToGreyValues(Bitmap bitmap)
        {
            BitmapData bmpdata = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                bitmap.PixelFormat);
            // Stride can include row padding, so the copy and the row offsets use Stride rather
            // than Width times bytes per pixel.
            var numbytes = bmpdata.Stride * bitmap.Height;
            var bytedata = new byte[numbytes];
            int stride = bmpdata.Stride;

            int att = System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat)/8;

            IntPtr ptr = bmpdata.Scan0;
            Marshal.Copy(ptr, bytedata, 0, numbytes);
            // The bitmap is unlocked once its bytes are copied; the loop reads only the managed
            // copy.
            bitmap.UnlockBits(bmpdata);
            ushort[] array = new ushort[bitmap.Width*bitmap.Height];

            for (int i = 0; i < array.Length; i++)
            {
                int row = i / bitmap.Width;
                int col = i % bitmap.Width;
                int sum = 0;
                for (int j = 0; j < att; j++)
                {
                    sum += bytedata[row*stride + col*att + j];
                }
                array[i] = (ushort)(sum/att);
            }

            return array;
        }
    }

    public interface ICamera
    {
        void Launch(int id);
        void Shutdown();
        void Configure();
        bool SaveConfig(string filename);
        bool LoadConfig(string filename);

        Bitmap LatestBitmap { get; }
        Frame LatestFrame { get; }
        VideoMode ColorSystem { get; }

        double Exposure { get; set; }
        int Gain { get; set; }
        int Resolution { set; }
        List<string> CamList { get; }
        List<string> ResList { get; }
        List<string> FRList { get; }
        int FPSMode { get; set; }

        /// <summary>
        /// If camera is open
        /// </summary>
        bool isLaunched
        {
            get;
        }
        /// <summary>
        /// If camera supports exposure control
        /// </summary>
        bool isExposure
        {
            get;
        }
        /// <summary>
        /// If camera supports gain control
        /// </summary>
        bool isGain
        {
            get;
        }
        double MaxExposure
        {
            get;
        }
        double MinExposure
        {
            get;
        }
        int MaxGain
        {
            get;
        }
        int MinGain
        {
            get;
        }
        /// <summary>
        /// If camera is connected using directShow interface
        /// </summary>
        bool isDirectShow
        {
            get;
        }
        bool isTIS
        {
            get;
        }
    }

    /// <summary>
    /// The three distinct values are 0, 1 and 2, so aliases compare equal to their base mode.
    /// </summary>
    public enum VideoMode
    {
        VM_12bit=0,
        VM_8bit,
        VM_RGB24bit,
        // The same modes under the names the cameras and the display use.
        Y16 = VM_12bit, FPGA = VM_12bit,
        Y8 = VM_8bit, NOFPGA = VM_8bit, PAL = VM_8bit,
        RGB24 = VM_RGB24bit, NO_OFFSET = VM_RGB24bit
    }    
}

/*
 * Declares the video-amplifier property and flag enums and the COM interface for querying and
 * changing a capture filter's settings such as brightness or gain. A DirectShow filter object is
 * cast to IAMVideoProcAmp, GetRange reports the limits, and Get or Set read or write one property
 * with its flags.
 */
using System;
using System.Runtime.InteropServices;

namespace AForge.Video.DirectShow
{
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 0x0001,
        Manual = 0x0002
    }

    public enum VideoProcAmpProperty
    {
        //Video Amplifier

        Brightness = 0,
        /// <summary>
        /// Each value is one above the previous, so Brightness is 0 and Gain ends at 9.
        /// </summary>
        Contrast = Brightness + 1,
        Hue = Contrast + 1,
        Saturation = Hue + 1,
        Sharpness = Saturation + 1,
        Gamma = Sharpness + 1,
        ColorEnable = Gamma + 1,
        WhiteBalance = ColorEnable + 1,
        BacklightCompensation = WhiteBalance + 1,
        Gain = BacklightCompensation + 1,
    }
}

namespace AForge.Video.DirectShow.Internals
{

    /// <summary>
    /// The COM contract is matched by position, so the method order must stay GetRange, Set, Get.
    /// </summary>
    [ComImport]
    [Guid("C6E13360-30AC-11d0-A18C-00A0C9118956")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAMVideoProcAmp
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so failure shows only in
        /// the returned code.
        /// </summary>
        [PreserveSig]
        int GetRange(
            [In] VideoProcAmpProperty Property,
            out int pMin,
            out int pMax,
            out int pSteppingDelta,
            out int pDefault,
            out VideoProcAmpFlags pCapsFlags
            );

        [PreserveSig]
        int Set(
            [In] VideoProcAmpProperty Property,
            [In] int lValue,
            [In] VideoProcAmpFlags Flags
            );

        [PreserveSig]
        int Get(
            [In] VideoProcAmpProperty Property,
            out int lValue,
            out VideoProcAmpFlags Flags
            );
    }


}

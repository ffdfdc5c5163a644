using System;
using System.Runtime.InteropServices;

namespace TelneDex
{
    /// <summary>
    /// A page as the scanner driver hands it over: BitsPerPixel 8 is grey rows, 24 is B,G,R rows,
    /// top row first, each row Stride bytes apart.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CyberImg
    {
        public IntPtr Data;
        public int Width;
        public int Height;
        public int Stride;
        public int BitsPerPixel;
    }

    /// <summary>
    /// What ScSCalibrate sets on the scanner.
    /// </summary>
    public enum CalibrationSettings
    {
        Dpi,
        PixelDepth,
        Gamma
    }
}

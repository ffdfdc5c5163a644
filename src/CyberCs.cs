/*
 * Declares entry points of the native CyberSc.dll and the cdecl callback types it calls back
 * through: ScInit takes the completion and error callbacks, and ScSetupPartScan takes a step array
 * and a per-part callback; any delegate passed in must stay referenced from managed code for as
 * long as native code may call it.
 */
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;

namespace TelneDex
{
    internal class CyberCs
    {
        [DllImport("CyberSc.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ScInit")]
        public static extern int ScInit(ScanDataCallback fpFinScanning, ErrorReportCallback fpError);

        [DllImport("CyberSc.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ScSetupPartScan")]
        public static extern int ScSetupPartScan([In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]  int[] steps,
                                      int numSteps,
                                      ScanPartDataCallback fpPartScan);

        [DllImport("CyberSc.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ScSCalibrate")]
        public static extern int ScSCalibrate(CalibrationSettings step, int param);

        [DllImport("CyberSc.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ScRejectPaper")]
        public static extern void ScRejectPaper();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ScanDataCallback(ref CyberImg data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ScanPartDataCallback(ref CyberImg data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ErrorReportCallback(int error, int type);

    }
}

// Stand-in for Emgu.CV: CvInvoke, Mat and the array interfaces; each call is handed to OpenCV through libcvshim.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    /// <summary>Something OpenCV can read.</summary>
    public interface IInputArray
    {
    }

    /// <summary>Something OpenCV can write.</summary>
    public interface IOutputArray
    {
    }

    /// <summary>Something OpenCV can read and write.</summary>
    public interface IInputOutputArray : IInputArray, IOutputArray
    {
    }

    /// <summary>Managed storage that is pinned and handed to OpenCV as a cv::Mat.</summary>
    internal interface INativeArray
    {
        Array Buffer { get; }
        int Rows { get; }
        int Cols { get; }
        int Type { get; }
    }

    /// <summary>A small byte matrix held in managed memory (kernels, contour hierarchy).</summary>
    public class Mat : IInputOutputArray, INativeArray, IDisposable
    {
        private readonly byte[] m_data;
        private readonly int m_rows;
        private readonly int m_cols;

        /// <summary>Creates an empty matrix.</summary>
        public Mat()
            : this(0, 0)
        {
        }

        internal Mat(int rows, int cols)
        {
            m_rows = rows;
            m_cols = cols;
            m_data = new byte[rows * cols];
        }

        Array INativeArray.Buffer => m_data;
        int INativeArray.Rows => m_rows;
        int INativeArray.Cols => m_cols;
        int INativeArray.Type => 0; // CV_8UC1

        /// <summary>Releases the matrix (the storage is managed, so nothing is held).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>OpenCV functions.</summary>
    public static class CvInvoke
    {
        /// <summary>Thresholds src into dst; returns the threshold used (Otsu's when asked).</summary>
        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            return Shim.Run(a => Shim.shim_threshold(a, threshold, maxValue, (int)thresholdType), src, dst);
        }

        /// <summary>Counts the non-zero pixels.</summary>
        public static int CountNonZero(IInputArray src)
        {
            return (int)Shim.Run(Shim.shim_count_nonzero, src);
        }

        /// <summary>Finds the contours of a binary image.</summary>
        public static void FindContours(IInputOutputArray image, IOutputArray contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method)
        {
            var list = (VectorOfVectorOfPoint)contours;
            list.Clear();
            Shim.Run(a => Shim.shim_find_contours(a, (int)mode, (int)method, (p, n) => list.Add(Shim.Points(p, n))), image);
        }

        /// <summary>Area inside a contour.</summary>
        public static double ContourArea(IInputArray contour, bool oriented = false)
        {
            return Shim.Run(a => Shim.shim_contour_area(a, oriented ? 1 : 0), contour);
        }

        /// <summary>Length of a curve.</summary>
        public static double ArcLength(IInputArray curve, bool isClosed)
        {
            return Shim.Run(a => Shim.shim_arc_length(a, isClosed ? 1 : 0), curve);
        }

        /// <summary>Simplifies a curve to fewer points (Douglas-Peucker).</summary>
        public static void ApproxPolyDP(IInputArray curve, IOutputArray approxCurve, double epsilon, bool closed)
        {
            var result = (VectorOfPoint)approxCurve;
            Shim.Run(a => Shim.shim_approx_poly(a, epsilon, closed ? 1 : 0, (p, n) => result.Set(Shim.Points(p, n))), curve);
        }

        /// <summary>Upright bounding box of points.</summary>
        public static Rectangle BoundingRectangle(IInputArray points)
        {
            var r = new int[4];
            Shim.Run(a => Shim.shim_bounding_rect(a, r), points);
            return new Rectangle(r[0], r[1], r[2], r[3]);
        }

        /// <summary>Whether a contour is convex.</summary>
        public static bool IsContourConvex(IInputArray contour)
        {
            return Shim.Run(Shim.shim_is_convex, contour) != 0;
        }

        /// <summary>Makes a structuring element for morphology.</summary>
        public static Mat GetStructuringElement(MorphShapes shape, Size ksize, Point anchor)
        {
            var kernel = new Mat(ksize.Height, ksize.Width);
            Shim.Run(a => Shim.shim_kernel(a, (int)shape, anchor.X, anchor.Y), kernel);
            return kernel;
        }

        /// <summary>Rotates by a multiple of 90 degrees into a dst of the rotated size.</summary>
        public static void Rotate(IInputArray src, IOutputArray dst, RotateFlags rotateCode)
        {
            Shim.Run(a => Shim.shim_rotate(a, (int)rotateCode), src, dst);
        }

        /// <summary>Raises every element to a power.</summary>
        public static void Pow(IInputArray src, double power, IOutputArray dst)
        {
            Shim.Run(a => Shim.shim_pow(a, power), src, dst);
        }

        /// <summary>Draws a rectangle; thickness -1 fills it.</summary>
        public static void Rectangle(IInputOutputArray img, Rectangle rect, MCvScalar color, int thickness = 1)
        {
            Shim.Run(a => Shim.shim_draw(a, 0, rect.X, rect.Y, rect.Width, rect.Height, ref color, thickness), img);
        }

        /// <summary>Draws a line.</summary>
        public static void Line(IInputOutputArray img, Point pt1, Point pt2, MCvScalar color, int thickness = 1)
        {
            Shim.Run(a => Shim.shim_draw(a, 1, pt1.X, pt1.Y, pt2.X, pt2.Y, ref color, thickness), img);
        }

        /// <summary>Draws text with its baseline starting at org.</summary>
        public static void PutText(IInputOutputArray img, string text, Point org, FontFace fontFace, double fontScale, MCvScalar color, int thickness = 1)
        {
            Shim.Run(a => Shim.shim_put_text(a, text, org.X, org.Y, (int)fontFace, fontScale, ref color, thickness), img);
        }

        /// <summary>Size of a text box; baseline receives the descent below the baseline.</summary>
        public static Size GetTextSize(string text, FontFace fontFace, double fontScale, int thickness, ref int baseLine)
        {
            var r = new int[3];
            Shim.shim_text_size(text, (int)fontFace, fontScale, thickness, r);
            baseLine = r[2];
            return new Size(r[0], r[1]);
        }
    }

    /// <summary>The pinning helper and the libcvshim entry points.</summary>
    internal static class Shim
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct Arr
        {
            public IntPtr Data;
            public int Rows;
            public int Cols;
            public int Type;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void Sink(IntPtr xy, int count);

        /// <summary>Pins each array's storage for the length of the call.</summary>
        internal static double Run(Func<Arr[], double> call, params object[] arrays)
        {
            var handles = new GCHandle[arrays.Length];
            var a = new Arr[arrays.Length];
            try
            {
                for (int i = 0; i < arrays.Length; i++)
                {
                    var n = (INativeArray)arrays[i];
                    handles[i] = GCHandle.Alloc(n.Buffer, GCHandleType.Pinned);
                    a[i] = new Arr { Data = handles[i].AddrOfPinnedObject(), Rows = n.Rows, Cols = n.Cols, Type = n.Type };
                }
                return call(a);
            }
            finally
            {
                foreach (GCHandle h in handles)
                {
                    if (h.IsAllocated)
                    {
                        h.Free();
                    }
                }
            }
        }

        /// <summary>Copies count native (x, y) int pairs into points; none arrive as a null pointer.</summary>
        internal static Point[] Points(IntPtr xy, int count)
        {
            var v = new int[2 * count];
            if (count > 0)
            {
                Marshal.Copy(xy, v, 0, v.Length);
            }
            var p = new Point[count];
            for (int i = 0; i < count; i++)
            {
                p[i] = new Point(v[2 * i], v[2 * i + 1]);
            }
            return p;
        }

        private const string Lib = "cvshim";

        [DllImport(Lib)] internal static extern double shim_convert(Arr[] a);
        [DllImport(Lib)] internal static extern double shim_copy_roi(Arr[] a, int x, int y);
        [DllImport(Lib)] internal static extern double shim_not(Arr[] a);
        [DllImport(Lib)] internal static extern double shim_gauss(Arr[] a, int k);
        [DllImport(Lib)] internal static extern double shim_canny(Arr[] a, double t1, double t2);
        [DllImport(Lib)] internal static extern double shim_hough(Arr[] a, double rho, double theta, int threshold, double minLength, double maxGap, Sink sink);
        [DllImport(Lib)] internal static extern double shim_mean_sdv(Arr[] a, double[] mean, double[] sdv);
        [DllImport(Lib)] internal static extern double shim_scale(Arr[] a, double s);
        [DllImport(Lib)] internal static extern double shim_morph(Arr[] a, int op, int ax, int ay, int iterations, int border, ref MCvScalar value);
        [DllImport(Lib)] internal static extern double shim_warp_rotate(Arr[] a, double angle, ref MCvScalar background);
        [DllImport(Lib)] internal static extern double shim_threshold(Arr[] a, double t, double max, int type);
        [DllImport(Lib)] internal static extern double shim_count_nonzero(Arr[] a);
        [DllImport(Lib)] internal static extern double shim_find_contours(Arr[] a, int mode, int method, Sink sink);
        [DllImport(Lib)] internal static extern double shim_contour_area(Arr[] a, int oriented);
        [DllImport(Lib)] internal static extern double shim_arc_length(Arr[] a, int closed);
        [DllImport(Lib)] internal static extern double shim_approx_poly(Arr[] a, double epsilon, int closed, Sink sink);
        [DllImport(Lib)] internal static extern double shim_bounding_rect(Arr[] a, int[] r);
        [DllImport(Lib)] internal static extern double shim_is_convex(Arr[] a);
        [DllImport(Lib)] internal static extern double shim_kernel(Arr[] a, int shape, int ax, int ay);
        [DllImport(Lib)] internal static extern double shim_rotate(Arr[] a, int code);
        [DllImport(Lib)] internal static extern double shim_pow(Arr[] a, double p);
        [DllImport(Lib)] internal static extern double shim_draw(Arr[] a, int line, int x1, int y1, int x2, int y2, ref MCvScalar color, int thickness);
        [DllImport(Lib)] internal static extern double shim_put_text(Arr[] a, string text, int x, int y, int font, double scale, ref MCvScalar color, int thickness);
        [DllImport(Lib)] internal static extern double shim_text_size(string text, int font, double scale, int thickness, int[] r);
    }
}

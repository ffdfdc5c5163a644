// Stand-in for Emgu.CV: Image<TColor, TDepth>, a managed pixel array that OpenCV works on through libcvshim.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>An image whose Data array [row, column, channel] is the pixel storage.</summary>
    public class Image<TColor, TDepth> : IInputOutputArray, INativeArray, IDisposable
        where TColor : struct, IColor
        where TDepth : struct
    {
        private readonly TDepth[,,] m_data;
        private readonly byte[,,] m_bytes;
        private readonly float[,,] m_floats;
        private readonly int m_channels = default(TColor).Dimension;

        /// <summary>Creates a black image.</summary>
        public Image(int width, int height)
        {
            m_data = new TDepth[height, width, m_channels];
            m_bytes = m_data as byte[,,];
            m_floats = m_data as float[,,];
        }

        /// <summary>Creates a black image.</summary>
        public Image(Size size)
            : this(size.Width, size.Height)
        {
        }

        /// <summary>Width in pixels.</summary>
        public int Width => m_data.GetLength(1);

        /// <summary>Height in pixels.</summary>
        public int Height => m_data.GetLength(0);

        /// <summary>Width and height.</summary>
        public Size Size => new Size(Width, Height);

        /// <summary>The pixel storage, [row, column, channel].</summary>
        public TDepth[,,] Data => m_data;

        Array INativeArray.Buffer => m_data;
        int INativeArray.Rows => Height;
        int INativeArray.Cols => Width;
        int INativeArray.Type => (m_bytes != null ? 0 : 5) + ((m_channels - 1) << 3);

        /// <summary>The colour of one pixel.</summary>
        public TColor this[int row, int column]
        {
            get
            {
                var s = new MCvScalar(Get(row, column, 0));
                if (m_channels == 3)
                {
                    s.V1 = Get(row, column, 1);
                    s.V2 = Get(row, column, 2);
                }
                TColor c = default(TColor);
                c.MCvScalar = s;
                return c;
            }
            set
            {
                MCvScalar s = value.MCvScalar;
                Set(row, column, 0, s.V0);
                if (m_channels == 3)
                {
                    Set(row, column, 1, s.V1);
                    Set(row, column, 2, s.V2);
                }
            }
        }

        /// <summary>Converts colour and/or depth into a new image.</summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : struct
        {
            var result = new Image<TOtherColor, TOtherDepth>(Width, Height);
            Shim.Run(Shim.shim_convert, this, result);
            return result;
        }

        /// <summary>A copy of the image.</summary>
        public Image<TColor, TDepth> Clone()
        {
            return GetSubRect(new Rectangle(Point.Empty, Size));
        }

        /// <summary>A copy of a region.</summary>
        public Image<TColor, TDepth> GetSubRect(Rectangle rect)
        {
            var result = new Image<TColor, TDepth>(rect.Size);
            Shim.Run(a => Shim.shim_copy_roi(a, rect.X, rect.Y), this, result);
            return result;
        }

        /// <summary>The bitwise inverse, as a new image.</summary>
        public Image<TColor, TDepth> Not()
        {
            var result = new Image<TColor, TDepth>(Size);
            Shim.Run(Shim.shim_not, this, result);
            return result;
        }

        /// <summary>A Gaussian blur with a square kernel, as a new image.</summary>
        public Image<TColor, TDepth> SmoothGaussian(int kernelSize)
        {
            var result = new Image<TColor, TDepth>(Size);
            Shim.Run(a => Shim.shim_gauss(a, kernelSize), this, result);
            return result;
        }

        /// <summary>Canny edges.</summary>
        public Image<Gray, TDepth> Canny(double thresh, double threshLinking)
        {
            var result = new Image<Gray, TDepth>(Size);
            Shim.Run(a => Shim.shim_canny(a, thresh, threshLinking), this, result);
            return result;
        }

        /// <summary>Probabilistic Hough line segments of the (binary, single channel) image; index 0 holds them.</summary>
        public LineSegment2D[][] HoughLinesBinary(double rhoResolution, double thetaResolution, int threshold, double minLineWidth, double gapBetweenLines)
        {
            Point[] p = null;
            Shim.Run(a => Shim.shim_hough(a, rhoResolution, thetaResolution, threshold, minLineWidth, gapBetweenLines, (xy, n) => p = Shim.Points(xy, n)), this);
            var lines = new LineSegment2D[p.Length / 2];
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = new LineSegment2D(p[2 * i], p[2 * i + 1]);
            }
            return new[] { lines };
        }

        /// <summary>Mean and standard deviation per channel.</summary>
        public void AvgSdv(out TColor average, out MCvScalar sdv)
        {
            var m = new double[4];
            var s = new double[4];
            Shim.Run(a => Shim.shim_mean_sdv(a, m, s), this);
            average = default(TColor);
            average.MCvScalar = new MCvScalar(m[0], m[1], m[2], m[3]);
            sdv = new MCvScalar(s[0], s[1], s[2], s[3]);
        }

        /// <summary>Mean per channel.</summary>
        public TColor GetAverage()
        {
            AvgSdv(out TColor average, out MCvScalar _);
            return average;
        }

        /// <summary>Multiplies every element by scale, in place.</summary>
        public void _Mul(double scale)
        {
            Shim.Run(a => Shim.shim_scale(a, scale), this);
        }

        /// <summary>A morphology operation, in place.</summary>
        public void _MorphologyEx(CvEnum.MorphOp operation, Mat kernel, Point anchor, int iterations, CvEnum.BorderType borderType, MCvScalar borderValue)
        {
            Shim.Run(a => Shim.shim_morph(a, (int)operation, anchor.X, anchor.Y, iterations, (int)borderType, ref borderValue), this, kernel);
        }

        /// <summary>Turns the picture by angle degrees about its centre (positive is clockwise on screen),
        /// keeping the size; uncovered corners take the background colour.</summary>
        public Image<TColor, TDepth> Rotate(double angle, TColor background)
        {
            var result = new Image<TColor, TDepth>(Size);
            MCvScalar bg = background.MCvScalar;
            Shim.Run(a => Shim.shim_warp_rotate(a, -angle, ref bg), this, result);
            return result;
        }

        /// <summary>A 24bpp (Bgr) or 8bpp grey-palette (Gray) bitmap of a byte image.</summary>
        public unsafe Bitmap ToBitmap()
        {
            var bmp = new Bitmap(Width, Height, m_channels == 3 ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);
            if (m_channels == 1)
            {
                ColorPalette palette = bmp.Palette;
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bmp.Palette = palette;
            }
            BitmapData bd = bmp.LockBits(new Rectangle(Point.Empty, Size), ImageLockMode.WriteOnly, bmp.PixelFormat);
            int rowBytes = Width * m_channels;
            fixed (byte* src = &m_bytes[0, 0, 0])
            {
                for (int y = 0; y < Height; y++)
                {
                    Buffer.MemoryCopy(src + y * rowBytes, (byte*)bd.Scan0 + y * bd.Stride, rowBytes, rowBytes);
                }
            }
            bmp.UnlockBits(bd);
            return bmp;
        }

        /// <summary>Releases the image (the storage is managed, so nothing is held).</summary>
        public void Dispose()
        {
        }

        private double Get(int row, int column, int channel)
        {
            return m_bytes != null ? m_bytes[row, column, channel] : m_floats[row, column, channel];
        }

        private void Set(int row, int column, int channel, double value)
        {
            if (m_bytes != null)
            {
                m_bytes[row, column, channel] = (byte)Math.Round(value);
            }
            else
            {
                m_floats[row, column, channel] = (float)value;
            }
        }
    }
}

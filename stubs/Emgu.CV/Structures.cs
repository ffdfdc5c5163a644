// Stand-in for Emgu.CV: the colour and geometry structures; the pixel work behind them is OpenCV's.
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>A pixel colour type, convertible to and from a scalar.</summary>
    public interface IColor
    {
        /// <summary>Number of channels.</summary>
        int Dimension { get; }

        /// <summary>The channel values as a scalar.</summary>
        Structure.MCvScalar MCvScalar { get; set; }
    }
}

namespace Emgu.CV.Structure
{
    /// <summary>Up to four doubles (cv::Scalar).</summary>
    public struct MCvScalar
    {
        /// <summary>Channel values.</summary>
        public double V0, V1, V2, V3;

        /// <summary>Creates a scalar.</summary>
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }

    /// <summary>A blue-green-red colour.</summary>
    public struct Bgr : IColor
    {
        /// <summary>Creates a colour.</summary>
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        /// <summary>Blue channel.</summary>
        public double Blue { get; set; }

        /// <summary>Green channel.</summary>
        public double Green { get; set; }

        /// <summary>Red channel.</summary>
        public double Red { get; set; }

        /// <summary>Three channels.</summary>
        public int Dimension => 3;

        /// <summary>Blue, green, red as V0, V1, V2.</summary>
        public MCvScalar MCvScalar
        {
            get { return new MCvScalar(Blue, Green, Red); }
            set { Blue = value.V0; Green = value.V1; Red = value.V2; }
        }
    }

    /// <summary>A grey level.</summary>
    public struct Gray : IColor
    {
        /// <summary>Creates a grey level.</summary>
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        /// <summary>The grey level.</summary>
        public double Intensity { get; set; }

        /// <summary>One channel.</summary>
        public int Dimension => 1;

        /// <summary>The intensity as V0.</summary>
        public MCvScalar MCvScalar
        {
            get { return new MCvScalar(Intensity); }
            set { Intensity = value.V0; }
        }
    }

    /// <summary>A line segment between two points.</summary>
    public struct LineSegment2D
    {
        /// <summary>Start point.</summary>
        public Point P1;

        /// <summary>End point.</summary>
        public Point P2;

        /// <summary>Creates a segment.</summary>
        public LineSegment2D(Point p1, Point p2)
        {
            P1 = p1;
            P2 = p2;
        }
    }
}

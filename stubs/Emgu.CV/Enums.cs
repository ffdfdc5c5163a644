// Stand-in for Emgu.CV: the OpenCV flag enums, with OpenCV's own numeric values.
namespace Emgu.CV.CvEnum
{
    /// <summary>Threshold kinds (cv::ThresholdTypes).</summary>
    public enum ThresholdType
    {
        /// <summary>Above the threshold becomes the maximum, the rest 0.</summary>
        Binary = 0,
        /// <summary>Pick the threshold with Otsu's method.</summary>
        Otsu = 8
    }

    /// <summary>Contour retrieval modes (cv::RetrievalModes).</summary>
    public enum RetrType
    {
        /// <summary>Two-level hierarchy of outer boundaries and holes.</summary>
        Ccomp = 2
    }

    /// <summary>Contour approximation methods (cv::ContourApproximationModes).</summary>
    public enum ChainApproxMethod
    {
        /// <summary>Keep only the end points of straight runs.</summary>
        ChainApproxSimple = 2
    }

    /// <summary>Structuring element shapes (cv::MorphShapes).</summary>
    public enum MorphShapes
    {
        /// <summary>A filled rectangle.</summary>
        Rectangle = 0
    }

    /// <summary>Morphology operations (cv::MorphTypes).</summary>
    public enum MorphOp
    {
        /// <summary>Erode, then dilate.</summary>
        Open = 2
    }

    /// <summary>Border extrapolation (cv::BorderTypes).</summary>
    public enum BorderType
    {
        /// <summary>Mirror the edge, repeating the edge pixel.</summary>
        Reflect = 2
    }

    /// <summary>Hershey fonts (cv::HersheyFonts).</summary>
    public enum FontFace
    {
        /// <summary>Plain sans-serif.</summary>
        HersheySimplex = 0
    }

    /// <summary>Right-angle rotations (cv::RotateFlags).</summary>
    public enum RotateFlags
    {
        /// <summary>Turn 90 degrees clockwise.</summary>
        Rotate90Clockwise = 0
    }
}

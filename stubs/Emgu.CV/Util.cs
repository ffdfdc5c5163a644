// Stand-in for Emgu.CV: point vectors that carry contours to and from OpenCV.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Emgu.CV.Util
{
    /// <summary>A list of points (std::vector&lt;cv::Point&gt;).</summary>
    public class VectorOfPoint : IInputOutputArray, INativeArray, IDisposable
    {
        private Point[] m_points = new Point[0];

        /// <summary>Number of points.</summary>
        public int Size => m_points.Length;

        /// <summary>The point at an index.</summary>
        public Point this[int index] => m_points[index];

        Array INativeArray.Buffer => m_points;
        int INativeArray.Rows => m_points.Length;
        int INativeArray.Cols => 1;
        int INativeArray.Type => 12; // CV_32SC2

        internal void Set(Point[] points)
        {
            m_points = points;
        }

        /// <summary>Releases the list (the storage is managed, so nothing is held).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A list of point lists, as contours come back.</summary>
    public class VectorOfVectorOfPoint : IOutputArray, IDisposable
    {
        private readonly List<VectorOfPoint> m_items = new List<VectorOfPoint>();

        /// <summary>Number of point lists.</summary>
        public int Size => m_items.Count;

        /// <summary>The point list at an index.</summary>
        public VectorOfPoint this[int index] => m_items[index];

        internal void Clear()
        {
            m_items.Clear();
        }

        internal void Add(Point[] points)
        {
            var v = new VectorOfPoint();
            v.Set(points);
            m_items.Add(v);
        }

        /// <summary>Releases the lists (the storage is managed, so nothing is held).</summary>
        public void Dispose()
        {
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using ZXing;

namespace TelneDex
{
    internal static class ImageProcess
    {
        // Cache for rectangular closing kernels — GetStructuringElement allocates a new Mat each call.
        private static readonly Dictionary<int, Mat> m_closingKernelCache
            = new Dictionary<int, Mat>();

        private enum EdgeSide
        {
            Top,
            Bottom,
            Left,
            Right
        }

        private struct WeightedAngle
        {
            public double Angle;
            public double Weight;
        }

        private static readonly bool ExtraDebugInfoEnabled = false;

        internal static void DebugWriteLine(string msg, bool showExtraDebugInfo = false)
        {
            string prefix = "[ImageProcess Debug]: ";
            if (showExtraDebugInfo)
            {
                if (ExtraDebugInfoEnabled)
                {
                    Console.WriteLine(prefix + msg);
                }
            }
            else
            {
                Console.WriteLine(prefix + msg);
            }
        }
        internal static Bitmap ConvertTo1bpp(Bitmap source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (source.PixelFormat == PixelFormat.Format1bppIndexed)
                return source;

            int width = source.Width;
            int height = source.Height;

            Bitmap output = new Bitmap(width, height, PixelFormat.Format1bppIndexed);

            BitmapData inputData = source.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                source.PixelFormat);

            BitmapData outputData = output.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format1bppIndexed);

            try
            {
                unsafe
                {
                    byte* inPtr = (byte*)inputData.Scan0;
                    byte* outPtr = (byte*)outputData.Scan0;

                    int inStride = inputData.Stride;
                    int outStride = outputData.Stride;

                    for (int y = 0; y < height; y++)
                    {
                        byte* inRow = inPtr + (y * inStride);
                        byte* outRow = outPtr + (y * outStride);

                        // clear row (1bpp format)
                        for (int i = 0; i < outStride; i++)
                            outRow[i] = 0;

                        for (int x = 0; x < width; x++)
                        {
                            byte gray;

                            if (source.PixelFormat == PixelFormat.Format8bppIndexed)
                            {
                                gray = inRow[x];
                            }
                            else if (source.PixelFormat == PixelFormat.Format24bppRgb)
                            {
                                byte b = inRow[x * 3 + 0];
                                byte g = inRow[x * 3 + 1];
                                byte r = inRow[x * 3 + 2];
                                gray = (byte)((r + g + b) / 3);
                            }
                            else if (source.PixelFormat == PixelFormat.Format32bppArgb ||
                                     source.PixelFormat == PixelFormat.Format32bppRgb)
                            {
                                byte b = inRow[x * 4 + 0];
                                byte g = inRow[x * 4 + 1];
                                byte r = inRow[x * 4 + 2];
                                gray = (byte)((r + g + b) / 3);
                            }
                            else
                            {
                                // fallback: treat as white
                                gray = 255;
                            }

                            // Threshold: > 128 => 1 (white)
                            if (gray > 128)
                            {
                                int byteIndex = x / 8;
                                int bitIndex = 7 - (x % 8); // MSB first
                                outRow[byteIndex] |= (byte)(1 << bitIndex);
                            }
                            // else bit stays 0 (black)
                        }
                    }
                }
            }
            finally
            {
                output.UnlockBits(outputData);
                source.UnlockBits(inputData);
            }

            return output;
        }


        internal static (Rectangle rect, List<Point> points) GetSimpleCropSizeAfterDeskew(
    Image<Bgr, byte> image,
    int dpi = 200,
    int edgeTolerance = 20,
    int noiseFilterSize = 3,
    int? horizontalBorderBase = null,
    int? verticalBorderBase = null)
        {
            int w = image.Width;
            int h = image.Height;

            // 1. Convert to gray once for efficiency (useful for all operations)
            var gray = image.Convert<Gray, byte>();

            // 2. Create binary version using Otsu for better background separation
            var binary = new Image<Gray, byte>(gray.Size);
            // Otsu picks the threshold from the histogram, so the 0 passed in is ignored; bright
            // paper ends up 255 and dark ink 0. The returned value is the chosen threshold.
            double otsuThreshold = CvInvoke.Threshold(gray, binary, 0, 255, ThresholdType.Otsu | ThresholdType.Binary);
            DebugWriteLine($"[SimpleCrop] Using Otsu Binary content mask (otsuThreshold={otsuThreshold:F0}), paper=255");

            // Use a consistent content threshold for block analysis
            byte contentThreshold = 128;
            
            // Scale factor based on DPI (assuming 200 DPI is baseline)
            float dpiScale = dpi / 200f;
            
            // Block side scales with DPI and is kept odd. With the defaults at 200 dpi, 3*1+1 = 4,
            // bumped to 5; at 300 dpi, round(4.5)+1 = 6, bumped to 7.
            int blockSize = (int)Math.Round(noiseFilterSize * dpiScale, MidpointRounding.AwayFromZero) + 1;
            if (blockSize % 2 == 0) blockSize++;

            // When no border is given the margin is negative, which shrinks the box inward by
            // blockSize+1 on each side (for example -6 with a 5 pixel block). A given value is
            // scaled by DPI and truncated, so 30 at 300 dpi gives 45.
            if (horizontalBorderBase == null) 
                horizontalBorderBase = (-(blockSize + 1));
            else
                horizontalBorderBase = (int)((int)horizontalBorderBase*dpiScale);

            if (verticalBorderBase == null)
                verticalBorderBase = (-(blockSize + 1));
            else
                verticalBorderBase = (int)((int)verticalBorderBase * dpiScale);

            DebugWriteLine($"[SimpleCrop] BlockSize : {blockSize}, Horizontal Border: {horizontalBorderBase}, Vertical Border: {verticalBorderBase}");

            // A block counts only when more than half its pixels pass. For a 5x5 block that is
            // 25/2+1 = 13 pixels.
            int requiredContentPixels = (blockSize  * blockSize) / 2 + 1;

            int minX = w, minY = h;
            int maxX = -1, maxY = -1;

            // Access binary pixel data directly for efficiency
            // "Content" blocks counted below are bright (paper) blocks, not ink.
            var binaryData = binary.Data; // byte[,,] - [y,x,0]

            // Content detection helper: block with majority of pixels above the content threshold
            bool IsContentBlock(int x, int y)
            {
                int contentPixels = 0;
                // There is no bounds check here. Callers must keep x+blockSize and y+blockSize
                // inside the image, which the scan limits maxStartX and maxStartY guarantee.
                for (int by = y; by < y + blockSize; by++)
                {
                    for (int bx = x; bx < x + blockSize; bx++)
                    {
                        // Check if pixel is above the content threshold
                        if (binaryData[by, bx, 0] > contentThreshold)
                        {
                            contentPixels++;
                            // Returns as soon as the majority is reached, so mostly-bright blocks
                            // exit early.
                            if (contentPixels >= requiredContentPixels)
                                return true;
                        }
                    }
                }
                return false;
            }


            void EvaluateBlock(int x, int y)
            {
                if (!IsContentBlock(x, y))
                    return;

                // Grows a running bounding box. The minimum starts at w,h and the maximum at -1 so
                // the first hit sets all four, and maxX/maxY hold the block's last pixel, which is
                // inclusive.
                if (x < minX) minX = x;
                if (y < minY) minY = y;

                int right = x + blockSize - 1;
                int bottom = y + blockSize - 1;

                if (right > maxX) maxX = right;
                if (bottom > maxY) maxY = bottom;
            }

            // These probes only log values and never affect the result. The guard skips them on
            // images under 100 pixels high.
            int testY = h-100;  // Near bottom QR code
            int testX = w / 2;                       // Center for barcode
         
            if (testY >= 0 && testY < h && testX >= 0 && testX < w)
            {
               
                byte testIntensity = binaryData[testY, testX, 0];
                bool hasNonWhiteAtBarcode = testIntensity > contentThreshold;
                DebugWriteLine($"[SimpleCrop] looking for non black block at form bottom -({testX},{testY}) = {testIntensity}, threshold={contentThreshold}, detected={hasNonWhiteAtBarcode}", true);


                int testoutsideX =  w-100;
                
                if (testoutsideX >= 0 && testoutsideX < w)
                {

                     testIntensity = binaryData[h/2, testoutsideX, 0];
                     hasNonWhiteAtBarcode = testIntensity > contentThreshold;
                    DebugWriteLine($"[SimpleCrop] looking for non black block outside form - ({testoutsideX},{testY}) = {testIntensity}, threshold={contentThreshold}, detected={hasNonWhiteAtBarcode}", true);

                }
            }

            // Scan whole image for content in block chunks
            // Primary scan: scan all interior blocks, then explicitly cover right/bottom edges
            // without duplicating the full image so the bottom/right borders are still scanned.
            int maxStartX = w - blockSize;
            int maxStartY = h - blockSize;
            // Blocks overlap by half, so a feature narrower than a block cannot fall between two
            // sampled positions. The step is at least 1 so the loop always advances.
            int scanStep = Math.Max(1, blockSize / 2);

            for (int y = 0; y <= maxStartY; y += scanStep)
            {
                for (int x = 0; x <= maxStartX; x += scanStep)
                {
                    EvaluateBlock(x, y);
                }
            }

            // The stepped loops can stop short of the last row and column. These passes evaluate
            // the final bottom row, the right column and the corner explicitly so content at the
            // far edges is seen. If the image is smaller than one block, maxStart is negative and
            // all of these are skipped, as is the corner call below, which only runs with
            // non-negative arguments.
            for (int x = 0; x <= maxStartX; x += scanStep)
            {
                EvaluateBlock(x, maxStartY);
            }

            for (int y = 0; y <= maxStartY; y += scanStep)
            {
                EvaluateBlock(maxStartX, y);
            }

            EvaluateBlock(maxStartX, maxStartY);

            // Runs before the empty check, so reference points are returned even when no content
            // block was found.
            var (refRect, refPoints) = GetReferencePointsData(binary, gray);

            // ── Safety: if no content was found, return the full image rect ──
            if (maxX < 0 || maxY < 0 || minX >= w || minY >= h)
            {
                gray.Dispose();
                binary.Dispose();
                return (new Rectangle(0, 0, w, h), refPoints);
            }


            // Expand to include border tolerance
            int left = Math.Max(0, minX - (int)horizontalBorderBase);
            int top = Math.Max(0, minY - (int)verticalBorderBase);
            int right = Math.Min(w - 1, maxX + (int)horizontalBorderBase);
            int bottom = Math.Min(h - 1, maxY + (int)verticalBorderBase);

            // FromLTRB takes an exclusive right and bottom, hence the +1 on the inclusive pixel
            // extents.
            Rectangle result = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);


            // The crop is widened to take in the reference-square box. Its right and bottom, like
            // right and bottom above, are inclusive, hence the +1 on the width and height.
            if (!refRect.IsEmpty)
            {
                DebugWriteLine($"[SimpleCrop] ==> min rect from ref Points, top Left={refRect.X},{refRect.Y} ==> size={refRect.Width}x{refRect.Height}");
                int newX = left < refRect.X ? left : refRect.X;
                int newY = top < refRect.Y ? top : refRect.Y;
                result = new Rectangle(
                    newX,
                    newY,
                    right > refRect.Width + refRect.X ? right - newX + 1 : refRect.Width + refRect.X - newX + 1,
                    bottom > refRect.Height + refRect.Y ? bottom - newY + 1 : refRect.Height + refRect.Y - newY + 1);
            }
            DebugWriteLine($"[SimpleCrop] ==> Final cropping rect, top Left={result.X},{result.Y} ==> size={result.Width}x{result.Height}");
            gray.Dispose();
            binary.Dispose();
            return (result, refPoints);
        }



        private static (Rectangle rect, List<Point> points) GetReferencePointsData(Image<Gray, byte> binaryImage, Image<Gray, byte> grayImage)
        {
            // Contour detection
            var cloned = binaryImage.Clone();
            int whiteCount = CvInvoke.CountNonZero(cloned);
            // When the image is mostly white (black fewer than two thirds of white), the binary is
            // kept as is. Otherwise it is inverted so that contours are traced on whichever phase
            // the test selects.
            if (!((binaryImage.Width * binaryImage.Height) - whiteCount < ((2 * (whiteCount)) / 3)))
            {
                // Find contours on opposite side as there are fewer 
                var inverted = cloned.Not();
                cloned.Dispose();
                cloned = inverted;
            }

            double minBrightness = 128;
            // Square side limits are fractions of the shorter image side. On a 1700 pixel short
            // side that is about 10 to 60 pixels.
            double minXSize = 0.006;
            double maxXSize = 0.035;
            // Two squares count as aligned if their X or their Y lies within 5% of the short side,
            // which is 85 pixels at 1700.
            double reference_tolerance = 0.05;

            // Fewer than three surviving points gives an empty enclosing rect, so the crop then
            // ignores the reference marks.
            List<Point> squarePoints = FindSquareRefPoints(cloned, grayImage, minBrightness, minXSize, maxXSize,reference_tolerance);

            // Add other point into it to get bounding rect
            var enclosingRect = GetEnclosingRectFromPoints(squarePoints);

            cloned.Dispose();


            return (enclosingRect, squarePoints);

        }

        /// <summary>
        /// Find solid dark squares near the top and bottom of the image that line up with each other
        /// </summary>
        /// <param name="binaryImage"></param>
        /// <param name="originalGray"></param>
        /// <param name="minBrightness"></param>
        /// <param name="minSize"></param>
        /// <param name="maxSize"></param>
        /// <param name="reference_tolerance"></param>
        /// <returns></returns>
        private static List<Point> FindSquareRefPoints(
            Image<Gray, byte> binaryImage,
            Image<Gray, byte> originalGray,
            double minBrightness,
            double minSize,
            double maxSize,
            double reference_tolerance)
        {

            // Find contours
            using var contours = new VectorOfVectorOfPoint();
            using var hierarchy = new Mat();
            CvInvoke.FindContours(
                binaryImage,
                contours,
                hierarchy,
                RetrType.Ccomp,
                ChainApproxMethod.ChainApproxSimple);

            int imageWidth = binaryImage.Width;
            int imageHeight = binaryImage.Height;
            int smallerSize = Math.Min(imageWidth, imageHeight);
            // From here on, minSize and maxSize are pixel lengths rather than fractions.
            minSize = minSize * smallerSize;
            maxSize = maxSize * smallerSize;
            // Squares whose top edge lies strictly between one fifth and four fifths of the height
            // are ignored.
            int topVerticalExclusionZone = imageHeight / 5;
            int bottomVerticalExclusionZone = 4 * imageHeight / 5;
            // Collect candidate squares
            List<Point> squarePoints = new List<Point>();
            Size square_size = new Size();
            DebugWriteLine($"[FindSquareRefPoints]: Searching {contours.Size} contours, size range: {minSize:F1} to {maxSize:F1} pixels",true);

            for (int i = 0; i < contours.Size; i++)
            {
                var contour = contours[i];
                double area = CvInvoke.ContourArea(contour, false);

                // Early filtering

                if (area < minSize * minSize * 0.5 || area > maxSize * maxSize * 1.5)
                    continue;

                // Approximate polygon
                using VectorOfPoint approx = new VectorOfPoint();
                // An epsilon of 5% of the perimeter is coarse enough that a square with slightly
                // rounded or noisy corners still reduces to 4 vertices.
                double epsilon = CvInvoke.ArcLength(contour, true) * 0.05;
                CvInvoke.ApproxPolyDP(contour, approx, epsilon, true);

                // Must be quadrilateral
                if (approx.Size != 4)
                    continue;

                // Check bounds and size
                Rectangle boundingRect = CvInvoke.BoundingRectangle(approx);
                if (boundingRect.Width <= 0 || boundingRect.Height <= 0) continue;
                if (boundingRect.Width < minSize || boundingRect.Width > maxSize ||
                    boundingRect.Height < minSize || boundingRect.Height > maxSize)
                    continue;

                // Only accept squares in the top or bottom fifth of the image
                if (boundingRect.Y > topVerticalExclusionZone && boundingRect.Y < bottomVerticalExclusionZone)
                {
                    continue; // Skip squares outside our exclusion zone
                }
                // Check aspect ratio (should be square)
                double aspectRatio = (double)boundingRect.Width / boundingRect.Height;
                if (aspectRatio < 0.8 || aspectRatio > 1.2)
                    continue;

                // Check solidity (fill ratio) - reject spread-out patterns
                double rectArea = boundingRect.Width * boundingRect.Height;
                // The contour area is compared with its bounding box. A filled square is close to
                // 1.0, and rings or scattered shapes fall below 0.75.
                double solidity = area / rectArea;
                if (solidity < 0.75)
                {
                    DebugWriteLine($"[FindSquareRefPoint]: Rejected contour {i}: low fill ratio {solidity:F2}",true);
                    continue;
                }

                // Check convexity - solid shapes are convex, noise is not
                if (!CvInvoke.IsContourConvex(approx))
                {
                    DebugWriteLine($"[FindSquareRefPoint]: Rejected contour {i}: not convex", true);
                    continue;
                }

                // Check brightness (solid black squares have low brightness)
                double avgBrightness = originalGray.GetSubRect(boundingRect).GetAverage().Intensity;
                if (avgBrightness >= minBrightness)
                {
                    continue;
                }
                // Also check brightness variance so text shapes are rejected
                originalGray.GetSubRect(boundingRect).AvgSdv(out _, out MCvScalar stdDev);
                if (stdDev.V0 > 140.0)
                {
                    DebugWriteLine($"[FindSquareRefPoint]: Rejected contour {i}: high variance {stdDev.V0:F1}", true);
                    continue;
                }
                // Add center point
                squarePoints.Add(new Point(
                    boundingRect.X + boundingRect.Width / 2,
                    boundingRect.Y + boundingRect.Height / 2));
                // Only the last accepted size is kept, and it is used purely for logging.
                square_size = boundingRect.Size;
                DebugWriteLine($"[FindSquareRefPoint]:  Found valid square {squarePoints.Count}: center=({boundingRect.X + boundingRect.Width / 2},{boundingRect.Y + boundingRect.Height / 2}) size={boundingRect.Width}x{boundingRect.Height} brightness={avgBrightness:F1}", true);
            }

            // ===== BARCODE-INDEPENDENT ALIGNMENT FILTER =====
            // Reference squares should align in either X or Y (or both) within tolerance
            double tolerance = reference_tolerance * smallerSize;

            // A point survives if any other point shares its column or row within tolerance.
            // Equals compares coordinates, so two candidates at the identical centre are not
            // counted as aligning with each other. A lone candidate is always dropped.
            var alignedSquares = squarePoints.Where(p1 =>
                squarePoints.Any(p2 => !p2.Equals(p1) && Math.Abs(p1.X - p2.X) <= tolerance) ||
                squarePoints.Any(p2 => !p2.Equals(p1) && Math.Abs(p1.Y - p2.Y) <= tolerance)).ToList();
            DebugWriteLine($"[FindSquareRefPoints]: Found {squarePoints.Count} candidate squares, {alignedSquares.Count} passed alignment filter. Size: W={square_size.Width}, H={square_size.Height}", false);

            return alignedSquares;
        }

        private static List<Point> SortPointsByDistance(List<Point> points)
        {
            var sortedPnts = new List<Point>(points);
            sortedPnts.Sort((a, b) =>
            {
                // Sorts by Euclidean distance from the origin (top-left). Ties keep no guaranteed
                // order because List.Sort is not stable.
                double aDist = Math.Sqrt(Math.Pow(a.X, 2) + Math.Pow(a.Y, 2));
                double bDist = Math.Sqrt(Math.Pow(b.X, 2) + Math.Pow(b.Y, 2));
                if (aDist < bDist) return -1;
                if (aDist > bDist) return 1; return 0;
            });
            return sortedPnts;
        }

        private static Rectangle GetEnclosingRectFromPoints(List<Point> points)
        {
            // Fewer than three points cannot bound an area reliably, so Empty is returned, and
            // callers treat IsEmpty as "no reference box".
            if (points == null || points.Count < 3) return Rectangle.Empty;

            int minX = points.Min(p => p.X);
            int minY = points.Min(p => p.Y);
            int maxX = points.Max(p => p.X);
            int maxY = points.Max(p => p.Y);

            // Width and height are the raw coordinate differences, so the right and bottom edges
            // lie on the outermost centre points, not outside them.
            return new Rectangle(minX, minY, maxX - minX, maxY - minY);

        }


        /// <summary>
        /// Debug version of CropSize that draws rectangles on a copy of the image
        /// </summary>
        /// <param name="image">Input image (unchanged)</param>
        /// <param name="dpi">Scan resolution</param>
        /// <param name="edgeTolerance">Pixel tolerance for edge detection</param>
        /// <returns>Image with debug rectangles drawn</returns>
        internal static Image<Bgr, byte> CropSizeDebug(Image<Bgr, byte> image, int dpi = 200, int edgeTolerance = 20, int noiseFilterSize = 3, int horizontalBorderPixels = 30, int verticalBorderPixels = 30)
        {
            // Get the crop rectangle
            var (cropRect, points) = GetSimpleCropSizeAfterDeskew(image, dpi, edgeTolerance, noiseFilterSize, horizontalBorderPixels, verticalBorderPixels);
            var enclosingRectFromPoints = GetEnclosingRectFromPoints(points);

            // Create a copy to draw on (don't modify the original)
            var debugImage = image.Clone();


            float dpiScale = dpi / 200f;
            int actualHorizontalBorder = (int)(horizontalBorderPixels*dpiScale);
            int actualVerticalBorder = (int)(verticalBorderPixels * dpiScale);
            // Draw a rectangle showing exactly what the crop rect is

            var innerCropRect = new Rectangle(
                cropRect.X+ actualHorizontalBorder,
                cropRect.Y+ actualVerticalBorder,
                Math.Max(1, cropRect.Width - 2 * actualHorizontalBorder),
                Math.Max(1, cropRect.Height - 2 * actualVerticalBorder));

            // Ensure the inner target rectangle is within image bounds before drawing.
            innerCropRect.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (!innerCropRect.IsEmpty)
            {
                // Draw inner (target crop) rectangle in cyan for comparison
                CvInvoke.Rectangle(debugImage, innerCropRect, new MCvScalar(255, 255, 0), 2); // Cyan
            }

            // Draw reference point enclosing rectangle in magenta for comparison
            if (!enclosingRectFromPoints .IsEmpty)
            {
                CvInvoke.Rectangle(debugImage, enclosingRectFromPoints, new MCvScalar(255, 0, 255), 2); // Magenta
            }

            if (points.Count > 0)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    // Each marker box starts at the point and extends 20 pixels right and down; it
                    // is not centred on it.
                    Rectangle r = new Rectangle(points[i].X, points[i].Y, 20, 20);
                    CvInvoke.Rectangle(debugImage, r, new MCvScalar(0, 0, 255), 3); // Red
                }
            }

            // Draw the main crop rectangle in bright green with thick lines
            CvInvoke.Rectangle(debugImage, cropRect, new MCvScalar(0, 255, 0), 4); // Green

            // Add text showing crop dimensions and DPI
            var texts = new[]
            {
                $"Crop: {cropRect.Width}x{cropRect.Height}",
                $"Position: ({cropRect.X}, {cropRect.Y})",
                $"DPI: {dpi} (scale: {dpiScale:F2})",
                $"Borders: H={actualHorizontalBorder}px V={actualVerticalBorder}px"
            };

            int yOffset = 30;
            foreach (var text in texts)
            {
                Point textPos = new Point(10, yOffset);

                // Draw text background (black rectangle)
                int baseline = 0;
                Size textSize = CvInvoke.GetTextSize(text, FontFace.HersheySimplex, 0.6, 2, ref baseline);
                Rectangle textBg = new Rectangle(
                    textPos.X - 5,
                    textPos.Y - textSize.Height - 5,
                    textSize.Width + 10,
                    textSize.Height + baseline + 10);

                CvInvoke.Rectangle(debugImage, textBg, new MCvScalar(0, 0, 0), -1); // Black filled

                // Draw text
                CvInvoke.PutText(debugImage, text, textPos, FontFace.HersheySimplex, 0.6, new MCvScalar(255, 255, 0), 2); // Yellow text

                // The next line starts below this one's height plus baseline plus a 12 pixel gap.
                yOffset += textSize.Height + baseline + 12;
            }

            // Draw corner markers for crop rectangle
            int markerSize = Math.Max(20, (int)(20 * dpiScale));
            MCvScalar markerColor = new MCvScalar(0, 255, 0);

            // Draw corner markers
            CvInvoke.Line(debugImage,
            new Point(cropRect.Left, cropRect.Top),
            new Point(cropRect.Left + markerSize, cropRect.Top),
            markerColor, 3);
            CvInvoke.Line(debugImage,
                new Point(cropRect.Left, cropRect.Top),
                new Point(cropRect.Left, cropRect.Top + markerSize),
                markerColor, 3);

            CvInvoke.Line(debugImage,
                new Point(cropRect.Right, cropRect.Top),
                new Point(cropRect.Right - markerSize, cropRect.Top),
                markerColor, 3);
            CvInvoke.Line(debugImage,
                new Point(cropRect.Right, cropRect.Top),
                new Point(cropRect.Right, cropRect.Top + markerSize),
                markerColor, 3);

            CvInvoke.Line(debugImage,
                new Point(cropRect.Left, cropRect.Bottom),
                new Point(cropRect.Left + markerSize, cropRect.Bottom),
                markerColor, 3);
            CvInvoke.Line(debugImage,
                new Point(cropRect.Left, cropRect.Bottom),
                new Point(cropRect.Left, cropRect.Bottom - markerSize),
                markerColor, 3);

            CvInvoke.Line(debugImage,
                new Point(cropRect.Right, cropRect.Bottom),
                new Point(cropRect.Right - markerSize, cropRect.Bottom),
                markerColor, 3);
            CvInvoke.Line(debugImage,
                new Point(cropRect.Right, cropRect.Bottom),
                new Point(cropRect.Right, cropRect.Bottom - markerSize),
                markerColor, 3);

            return debugImage;
        }



        internal static Image<Bgr, byte> RemoveWhiteSpecks(Image<Bgr, byte> cvImage, Size blockSize)
        { 
            //  Simple open operation 
            var structuringElement = CvInvoke.GetStructuringElement(MorphShapes.Rectangle, blockSize, new Point(-1, -1));
            // Opening erodes then dilates, which removes bright features smaller than the kernel.
            // The image is modified in place and the same instance is returned. Reflect padding
            // keeps the page edges from being treated as dark.
            cvImage._MorphologyEx(MorphOp.Open, structuringElement, new Point(-1, -1),1, BorderType.Reflect, new MCvScalar(255));

            return cvImage;
        }
        /// <summary>
        /// Determine the skew angle of an image by first filting, then doing Hough lines analysis
        /// </summary>
        /// <param name="cvImage"></param>
        /// <returns></returns>
        internal static double GetSkewAngle(Image<Bgr, byte> cvImage)
        {

            // Notes on this algorithm.
            // Edges are detected with Canny, then the traditional Hough line analysis is performed - with a difference.
            // Near-horizontal lines are collected, outliers removed around the median angle and the
            // remaining angles are averaged weighted by line length.

            using Image<Gray, byte> grayImage = cvImage.Convert<Gray, byte>();
            

            grayImage.AvgSdv(out Gray avg, out MCvScalar _);

            // Compute thresholds based on the average intensity of the image
            double lowThreshold = Math.Max(50, (avg.Intensity * 0.66));
            double highThreshold = Math.Max(100, (avg.Intensity * 1.33));

            // Edge detection
            using Image<Gray, byte> edges = grayImage.Canny(lowThreshold, highThreshold);

            // Hough line detection
            double rho = 1;
            double theta = Math.PI / 180 * 0.5; // Half a degree resolution - more sensitive
            int threshold = 40;
            double minLineLength = 50; // Slightly reduced for more lines
            double maxLineGap = 10;   // Increased to allow some gap for more lines
            
            // Index 0 is the first channel's line set; the edge image has only one channel.
            LineSegment2D[] lines = edges.HoughLinesBinary(rho, theta, threshold, minLineLength, maxLineGap)[0];

            // Collect angles from all lines
            var weightedAngles = new List<WeightedAngle>();

            // Calculate image diagonal and center
            double imageDiag = Math.Sqrt(cvImage.Width * cvImage.Width + cvImage.Height * cvImage.Height);
            // Lines shorter than 5% of the diagonal (for example 105 pixels on a 1700x2200 page)
            // or longer than 80% are dropped. This is noise on one end and page-border artefacts
            // on the other.
            double minLen = Math.Max(50, imageDiag * 0.05); // 5% of diagonal, at least 50px
            double maxLen = imageDiag * 0.8; // 80% of diagonal, can't be much longer than image

            foreach (var line in lines)
            {
                // Calculate angle in degrees
                double dx = line.P2.X - line.P1.X;
                double dy = line.P2.Y - line.P1.Y;
                double angle = Math.Atan2(dy, dx);

                // *** Filter out steep angles ***
                // Keep only lines within 15° of horizontal (in either direction)
                double angleDeg = Math.Abs(angle * 180 / Math.PI);
                // Atan2 gives -180..180, so an absolute value near 180 is also near-horizontal. A
                // line drawn right to left must not be rejected.
                if (angleDeg > 15 && angleDeg < 165)
                {
                    continue;  // Skip this line - too steep
                }

                // Calculate line length
                double lineLength = Math.Sqrt(dy * dy + dx * dx);
                if (lineLength < minLen || lineLength > maxLen) continue;

                // Normalize angle if needed
                if (angleDeg > 90)
                {
                    // Folds right-to-left lines back into -90..90 by adding or removing pi, so 179
                    // degrees becomes -1 and averages correctly with +1 lines.
                    angle = angle > 0 ? angle - Math.PI : angle + Math.PI;
                }

                // Weight by length
                double weight = lineLength;

                weightedAngles.Add(new WeightedAngle { Angle = angle, Weight = weight });
            }

            // If no suitable lines found, return 0
            if (weightedAngles.Count == 0)
            {
                return 0;
            }

            // Instead of arithmetic mean, use robust statistics:
            // 1. Sort by angle
            weightedAngles.Sort((a, b) => a.Angle.CompareTo(b.Angle));

            // 2. Find the median angle as the initial estimate
            double medianAngle = weightedAngles[weightedAngles.Count / 2].Angle;

            // 3. Calculate absolute deviations from the median
            var deviations = new List<double>();
            foreach (var wa in weightedAngles)
            {
                deviations.Add(Math.Abs(wa.Angle - medianAngle));
            }

            // 4. Calculate median absolute deviation (MAD) for robust scatter estimate
            deviations.Sort();
            double mad = deviations[deviations.Count / 2];

            // 5. Use MAD-based threshold instead of fixed 5 degrees
            // Convert MAD to angle threshold (typically 3 * MAD is good for 99% coverage)
            double robustThreshold = Math.Max(0.05, 3 * mad); // At least 0.05 radians

            // 6. Filter out outliers using robust statistics
            var filteredAngles = new List<WeightedAngle>();
            foreach (var wa in weightedAngles)
            {
                if (Math.Abs(wa.Angle - medianAngle) <= robustThreshold)
                {
                    filteredAngles.Add(wa);
                }
            }

            // 7. Calculate weighted mean of the inlier angles
            double weightedSum = 0;
            double weightSum = 0;
            foreach (var wa in filteredAngles)
            {
                weightedSum += wa.Angle * wa.Weight;
                weightSum += wa.Weight;
            }

            // Image Y grows downward, so the sign is flipped to give a rotation angle in the
            // conventional orientation.
            double finalAngle = weightSum > 0 ? weightedSum / weightSum : 0;

            // 8. Convert to degrees and apply sign correction
            finalAngle = -finalAngle * 180 / Math.PI;

            // 9. Return the angle, but constrain to reasonable range (-45° to 45°)
            if (Math.Abs(finalAngle) > 45)
            {
                return 0;
            }

            return finalAngle;
        }

       /// <summary>
       /// Looks atleft 4 edges of the image, follows the edge inwards until it gets out of the
       /// black zone, determines the thickness of the edge continues until it has determined the
       /// average across the whole edge. If this average is large - this presriber will paint over
       /// the edge rather that do perspective stretching to correct the area.
       /// 
       /// This comes about because VueScan can use the feeder to scan the page increasing speed
       /// but leaving dark border - with no deskew.
       /// </summary>
       /// <param name="image"></param>
       /// <param name="dpi"></param>
       /// <param name="maxBorder"></param>
        internal static void ReplaceBlackEdges_BorderFillStrip(Image<Bgr, byte> image,int dpi,int maxBorder)
        {
            // Get what is the average page brightness, this is what we will set border pixels to 
            Bgr backgroundColor = FindBackgroundColor(image);

            // Sizes are defined for 200 dpi and scaled: sampleWidth is 20 samples at 200 dpi and
            // 30 at 300. The border cap is scaled the same way before measuring.
            float dpiScale = dpi / 200f;
            // Define sample sizes to progressively sample down the edge to test for average border thickness
            // We are really looking for 'narror columns' being on and off the page because feeder has move up mm or so
            // In this situation we are not deskewing, but instead removing the dark edge, filling it with a 'border pixel'

            int sampleWidth = (int)(20 * dpiScale); // Number of samples along each edge
            // If this sampling finds a maxBorder size > frame border tolerance (12px) this algo will repaint that colur for the edges
            maxBorder = (int)(maxBorder*dpiScale);

            int topThickness, bottomThickness, leftThickness, rightThickness;
            bool isTopNarrow, isBottomNarrow, isLeftNarrow, isRightNarrow;

            (topThickness, isTopNarrow) = MeasureBlackEdgeThickness(image, EdgeSide.Top, sampleWidth, maxBorder, 60);
            (bottomThickness, isBottomNarrow) = MeasureBlackEdgeThickness(image, EdgeSide.Bottom, sampleWidth, maxBorder, 60);
            (leftThickness, isLeftNarrow) = MeasureBlackEdgeThickness(image, EdgeSide.Left, sampleWidth, maxBorder, 60);
            (rightThickness, isRightNarrow) = MeasureBlackEdgeThickness(image, EdgeSide.Right, sampleWidth, maxBorder, 60);

            DebugWriteLine($"[ReplaceBlackEdges_BorderFillStrip]: TopThickness={topThickness}, Bottom={bottomThickness}, left={leftThickness}, Right={rightThickness}");
            DebugWriteLine($"[ReplaceBlackEdges_BorderFillStrip]: isTopNarrow={isTopNarrow}, isBottomNarrow={isBottomNarrow}, isleftNarrow={isLeftNarrow}, isRightNarrow={isRightNarrow}");
            

            int width = image.Width;
            int height = image.Height;

            // While this is false the whole strip is overwritten with the background colour
            // regardless of content, and the brightness test below is never reached.
            bool onlyReplaceDarkEdges = false;
            // Fills 5 more pixels (scaled by DPI) than measured, to cover the soft transition
            // between border and page.
            int extraAdjust = (int)(5*dpiScale);

            // Right now - this presriber is only replacing dark edges around the image
            // with the background image found for the whole page - this can be a lot, but real quick
            // than having to do the perspective stretching - that the deskew algo needs to do

            if (isTopNarrow)
            {
                for (int y = 0; y < topThickness + extraAdjust; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (onlyReplaceDarkEdges)
                        {
                            if (MeanBrightness(image[y, x]) <= 60)
                            {
                                image[y, x] = backgroundColor;
                            }
                        }
                        else
                        {
                            image[y, x] = backgroundColor;
                        }
                    }
                }
            }

            if (isBottomNarrow)
            {
                // The start can be negative if the measured thickness plus the adjustment exceeds
                // the height. Thickness is capped at half the dimension by
                // MeasureBlackEdgeThickness.
                for (int y = height - bottomThickness - extraAdjust; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        if (onlyReplaceDarkEdges)
                        {
                            if (MeanBrightness(image[y, x]) <= 60)
                            {
                                image[y, x] = backgroundColor;
                            }
                        }
                        else
                        {
                            image[y, x] = backgroundColor;
                        }
                    }
                }
            }
            if (isLeftNarrow)
            {
                for (int x = 0; x < leftThickness + extraAdjust; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (onlyReplaceDarkEdges)
                        {
                            if (MeanBrightness(image[y, x]) <= 60)
                            {
                                image[y, x] = backgroundColor;
                            }
                        }
                        else
                        {
                            image[y, x] = backgroundColor;
                        }
                    }
                }
            }

            if (isRightNarrow)
            {
                for (int x = width - rightThickness-extraAdjust; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        if (onlyReplaceDarkEdges)
                        {
                            if (MeanBrightness(image[y, x]) <= 60)
                            {
                                image[y, x] = backgroundColor;
                            }
                        }
                        else
                        {
                            image[y, x] = backgroundColor;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Return a rectangular kernel with a given size, but cache the intilised kernel so its not generated each time
        /// as that allocations are expensive in 'scan and fill' code.
        /// </summary>
        /// <param name="kernelSize"></param>
        /// <returns></returns>
        private static Mat GetClosingKernel(int kernelSize)
        {
            // The cache is a plain Dictionary with no locking, and cached Mats are shared and
            // never disposed. Callers must not release or modify the returned kernel.
            if (!m_closingKernelCache.TryGetValue(kernelSize, out Mat cached))
            {
                cached = CvInvoke.GetStructuringElement(MorphShapes.Rectangle, new Size(kernelSize, kernelSize), new Point(-1, -1));
                m_closingKernelCache[kernelSize] = cached;
            }
            return cached;
        }


/// <summary>
/// Convert EmguCV Bgr pixel to perceived brightness (BT.601 luma).
/// </summary>
private static double PerceivedBrightness(Bgr pixel)
{
    // EmguCV Bgr has .Red, .Green, .Blue as doubles in 0–255
    return 0.299 * pixel.Red + 0.587 * pixel.Green + 0.114 * pixel.Blue;
}
private static double MeanBrightness(Bgr pixel)
        {
            // EmguCV Bgr has .Red, .Green, .Blue as doubles in 0–255
            return (pixel.Red + pixel.Green + pixel.Blue) / 3;
        }

        /// <summary>
        /// Attempt to determine the average pixel thickness of an image envelope because the feeder has moved up etc,
        /// We sample the page edge maxSamples times, starting two steps in from the corner.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="edge"></param>
        /// <param name="maxSamples"></param>
        /// <param name="borderMax"></param>
        /// <param name="blackThreshold"></param>
        /// <returns></returns>
        private static (int thickness, bool isNarrow) MeasureBlackEdgeThickness(Image<Bgr, byte> image, EdgeSide edge, int maxSamples = 10, int borderMax = int.MaxValue,int blackThreshold = 50)
        {
            if (image == null)
                return (0, false);

            int width = image.Width;
            int height = image.Height;

            // Simple scan inward from one edge to see how thick the black border is
            int CountBlackThickness(int primaryCoord)
            {
                int count = 0;

                switch (edge)
                {
                    case EdgeSide.Top:
                        // scan downward from top
                        for (int r = 0; r < height; r++)
                        {
                            // Counts consecutive pixels at or below the threshold from the edge
                            // inward and stops at the first brighter pixel. A fully black line
                            // returns the full dimension.
                            if (((int)MeanBrightness(image[r, primaryCoord])) > blackThreshold) break;
                            count++;
                        }
                        break;

                    case EdgeSide.Bottom:
                        // scan upward from bottom
                        for (int r = height - 1; r >= 0; r--)
                        {
                            if (((int)MeanBrightness(image[r, primaryCoord])) > blackThreshold) break;
                            count++;
                        }
                        break;

                    case EdgeSide.Left:
                        // scan rightward from left
                        for (int c = 0; c < width; c++)
                        {
                            if (((int)MeanBrightness(image[primaryCoord, c])) > blackThreshold) break;
                            count++;
                        }
                        break;

                    case EdgeSide.Right:
                        // scan leftward from right
                        for (int c = width - 1; c >= 0; c--)
                        {
                            if (((int)MeanBrightness(image[primaryCoord, c])) > blackThreshold) break;
                            count++;
                        }
                        break;
                }
                return count;
            }

            int sum = 0;
            int sampled = 0;
            // Capped at half the image in the scan direction, so opposite borders can never
            // overlap.
            borderMax = Math.Min(borderMax, edge == EdgeSide.Top || edge == EdgeSide.Bottom ? height/2 : width/2);

            int extent = (edge == EdgeSide.Top || edge == EdgeSide.Bottom) ? width : height;
            // Splits the edge into maxSamples+2 steps and starts at 2*step to keep away from
            // corners. For example, with width 1700 and 20 samples the step is 77, so sampling
            // begins at 154.
            int step = Math.Max(1, extent / (maxSamples + 2));

            int min = int.MaxValue;
            int max = 0;
            int[] thicknesses = new int[maxSamples];

            // Start sampling a few steps in to avoid corners
            for (int coord = 2 * step; coord < extent - step && sampled < maxSamples; sampled++, coord += step)
            {
               thicknesses[sampled] = CountBlackThickness(coord);
                min = Math.Min(min, thicknesses[sampled]);
                max= Math.Max(max, thicknesses[sampled]);
                sum += thicknesses[sampled];
                
            }

            // When sampled is 0 this divides by zero and yields NaN. The early return below then
            // discards it.
            double mean = (double)sum / sampled;
            // This is only logged. The integer division truncates before the conversion to double.
            double midrangeThickness =  (min + max)/2;
            // Compute panel stdDev - this of the variance
            double sq = 0.0;
            for (int i = 0; i < sampled; i++)
            {
                double d = thicknesses[i];
                sq += Math.Pow((d - mean), 2);
            }
            double stdDev = Math.Sqrt(sq / sampled);

            double avgThickness;
            // When the samples agree closely (std dev under 8 pixels) the largest sample is used
            // so the fill covers the thickest point. Otherwise the mean is used so a single spike
            // does not inflate the fill.
            if (stdDev < 8)
            {
                // Tight grouping - via stdDev - so just use max thinkness
                avgThickness = Math.Max(mean, max);
            }
            else
            {
                // loose grouping - use the mean
                avgThickness = mean;
            }

            if (borderMax > 0)
                avgThickness = Math.Min(avgThickness, borderMax);

            // Now lets look to see if we have narrow strip border on the left or right because page has moved
            bool isNarrowPanel = ((mean >= 0.5) && (mean <= (0.05 * extent))); // Less than 5% of the edge length
            DebugWriteLine($"[MeasureBlackEdge]: Mean Thickness = {mean}, StdDev = {stdDev}, Midrange = {midrangeThickness}, isNarrowStrip = {isNarrowPanel}, Max thickness ={max}, Minimun thickness = {min}, step = {step} ",true);

            if (sampled == 0)
                return (0,false);

            // Return int as pixels; +1 because we stopped at the first non-black pixel
            return ((int)Math.Round(avgThickness, MidpointRounding.AwayFromZero) + 1 , isNarrowPanel);
        }


        /// <summary>
        /// Fast background color detection using sampled edge pixels.
        /// Designed to be quick in release mode.
        /// </summary>
        private static Bgr FindBackgroundColor(Image<Bgr, byte> image)
        {
            int width = image.Width;
            int height = image.Height;

            // Sample width/20 columns on the left and right, height/20 rows on top and bottom
            int sampleCols = Math.Max(1, width / 20);
            int sampleRows = Math.Max(1, height / 20);

            // Sampling step (reduces work while staying representative)
            int step = 4;

            double sumR = 0, sumG = 0, sumB = 0;
            int count = 0;

            // Collect bright edge pixels (approximate background)
            // Top band
            for (int y = 0; y < sampleRows; y += step)
            {
                for (int x = 0; x < width; x += step)
                {
                    var p = image[y, x];
                    if (PerceivedBrightness(p) >= 180.0)
                    {
                        sumR += p.Red;
                        sumG += p.Green;
                        sumB += p.Blue;
                        count++;
                    }
                }
            }

            // Bottom band
            for (int y = height - sampleRows; y < height; y += step)
            {
                for (int x = 0; x < width; x += step)
                {
                    var p = image[y, x];
                    if (PerceivedBrightness(p) >= 180.0)
                    {
                        sumR += p.Red;
                        sumG += p.Green;
                        sumB += p.Blue;
                        count++;
                    }
                }
            }

            // Left band (exclude corners already covered)
            for (int y = sampleRows; y < height - sampleRows; y += step)
            {
                for (int x = 0; x < sampleCols; x += step)
                {
                    var p = image[y, x];
                    if (PerceivedBrightness(p) >= 180.0)
                    {
                        sumR += p.Red;
                        sumG += p.Green;
                        sumB += p.Blue;
                        count++;
                    }
                }
            }

            // Right band
            for (int y = sampleRows; y < height - sampleRows; y += step)
            {
                for (int x = width - sampleCols; x < width; x += step)
                {
                    var p = image[y, x];
                    if (PerceivedBrightness(p) >= 180.0)
                    {
                        sumR += p.Red;
                        sumG += p.Green;
                        sumB += p.Blue;
                        count++;
                    }
                }
            }

            if (count == 0)
            {
                DebugWriteLine("[FindBackgroundColor] No bright edge pixels found, defaulting to white", true);
                return new Bgr(255, 255, 255);
            }

            byte r = (byte)Math.Round(sumR / count);
            byte g = (byte)Math.Round(sumG / count);
            byte b = (byte)Math.Round(sumB / count);

            // The Bgr constructor takes blue, green, red in that order, hence the reversed
            // arguments.
            Bgr color = new Bgr(b, g, r);
            DebugWriteLine($"[FindBackgroundColor] Sampled {count} pixels, average color: R={r} G={g} B={b}", true);
            return color;
        }



        internal static string SearchForBarcode(ref Image<Bgr, byte> imageCV)
        {
            // To speed things up, filter out most of the image so that we
            // only send the top and bottom of the image to the barcode processor
            Bitmap bitmap = imageCV.ToBitmap();
            // The first try uses the bottom eighth of the page, where the barcode normally sits.
            var croppedSection = GetCroppedSectionForBarcode(bitmap);
            var filteredImageCV = FilterForBarcode(imageCV, croppedSection);

            Bitmap newBitmap = filteredImageCV.ToBitmap();
            filteredImageCV.Dispose();

            // Search for barcode in image and return value, coordinate of barcode as a string
            string barcodeValue = "";

            // first attempt to find barcode in bottom eighth of scanned image (which is the normal case)
            DebugWriteLine("\n ==> 1st Attempt at trying to find Barcode",true);
            DebugWriteLine("Looking for Barcode at X =" + croppedSection.X.ToString() +
            " ,Y=" + croppedSection.Y.ToString() +
            " ,Wid = " + croppedSection.Width.ToString() +
            " ,Ht=" + croppedSection.Height.ToString(),true);
            
            barcodeValue = FindBarcode(newBitmap);

            if (barcodeValue.Length == 0)
            {

                // second attempt to find barcode in top eighth of scanned image, in case the page was
                // fed upside down
                croppedSection = GetCroppedSectionForBarcode(bitmap, true);
                filteredImageCV = FilterForBarcode(imageCV, croppedSection);
                newBitmap = filteredImageCV.ToBitmap();
                filteredImageCV.Dispose();
                DebugWriteLine(" ==> 2nd Attempt at trying to find Barcode - image Flipped vertically",true);
                DebugWriteLine("Looking for Barcode at X =" + croppedSection.X.ToString() +
                " ,Y=" + croppedSection.Y.ToString() +
                " ,Wid = " + croppedSection.Width.ToString() +
                " ,Ht=" + croppedSection.Height.ToString(),true);

                barcodeValue = FindBarcode(newBitmap);
                if (barcodeValue.Length > 0)
                {
                    // Found barcode after flipping image vertically, how do we know if front or back side scanned
                    DebugWriteLine("Scan Flipped vertically",true);
                }
                else
                {
                    // third attempt to find barcode in bottom eighth of scan rotated 90 degrees Clockwise
                    Image<Bgr, byte> rotatedImageCv = new Image<Bgr, byte>(imageCV.Height, imageCV.Width);
                    // The destination has width and height swapped to hold the rotated image. The
                    // third and fourth tries reuse the bottom and top eighth logic on this view,
                    // which covers pages fed sideways.
                    var clonedImageCv = imageCV.Clone();
                    CvInvoke.Rotate(clonedImageCv, rotatedImageCv, RotateFlags.Rotate90Clockwise);
                    clonedImageCv.Dispose();

                    bitmap.Dispose();
                    bitmap = rotatedImageCv.ToBitmap();
                    DebugWriteLine(" ====> Rotated Width = " + rotatedImageCv.Width.ToString() + " , Height = " + rotatedImageCv.Height.ToString(),true);
                    // so with rotation 
                    croppedSection = GetCroppedSectionForBarcode(bitmap);
                    filteredImageCV = FilterForBarcode(rotatedImageCv, croppedSection);
                    newBitmap = filteredImageCV.ToBitmap();
                    filteredImageCV.Dispose();

                    DebugWriteLine(" ==> 3rd Attempt at trying to find Barcode - image Rotated 90 deg clockwise",true);
                    DebugWriteLine("Looking for Barcode at X =" + croppedSection.X.ToString() +
                    " ,Y=" + croppedSection.Y.ToString() +
                    " ,Wid = " + croppedSection.Width.ToString() +
                    " ,Ht=" + croppedSection.Height.ToString(),true);
                    barcodeValue = FindBarcode(newBitmap);
                    if (barcodeValue.Length == 0)
                    {
                        // last attempt to find barcode in top eighth of the rotated scan
                        // so with rotation 
                        croppedSection = GetCroppedSectionForBarcode(bitmap, true);
                        filteredImageCV = FilterForBarcode(rotatedImageCv, croppedSection);
                        newBitmap = filteredImageCV.ToBitmap();
                        filteredImageCV.Dispose();

                        DebugWriteLine(" ==> 4th Attempt at trying to find Barcode - image Rotated 90 deg anticlockwise ",true);
                        DebugWriteLine("Looking for Barcode at X =" + croppedSection.X.ToString() +
                        " ,Y=" + croppedSection.Y.ToString() +
                        " ,Wid = " + croppedSection.Width.ToString() +
                        " ,Ht=" + croppedSection.Height.ToString(),true);
                        barcodeValue = FindBarcode(newBitmap);
                    }

                    rotatedImageCv.Dispose();
                }
            }

            bitmap.Dispose();
            DebugWriteLine("",false);

            return barcodeValue;
        }

        private static string FindBarcode(Bitmap bitmap)
        {
            Point barcodeLocation = new Point(-1, -1); // -1 indicates not found
            string barcodeValue = "";

            try
            {

                BarcodeReader reader = new BarcodeReader();

                // Best combination for USPS/ship labels (for barcodes)
                reader.AutoRotate = true;
                
                reader.Options = new ZXing.Common.DecodingOptions { TryHarder = true };
                // Any exception is turned into a non-empty message. Callers checking only Length
                // will treat that message as a found barcode.
                var result = reader.Decode(bitmap);

                if (result != null)
                {

                    // This is the first result point, the position ZXing reports for the decoded
                    // symbol; it is only logged.
                    barcodeLocation.X = (int)result.ResultPoints[0].X;
                    barcodeLocation.Y = (int)result.ResultPoints[0].Y;

                    barcodeValue = result.ToString();
                    DebugWriteLine($"Barcode Value: {result.ToString()}, Type: {result.BarcodeFormat.ToString()}  at location: {barcodeLocation.X},{barcodeLocation.Y}",false);
                }
                else
                {
                    
                    DebugWriteLine(" ** Warning: Barcode not found or Barcode Format not allowed",false);
                }
            }
            catch (Exception ex)
            {
                DebugWriteLine(ex.Message,false);
                return "Error reading barcode: " + ex.Message;
            }

            finally
            {
                // The bitmap passed in is always disposed here, so callers must not use it after
                // calling.
                bitmap.Dispose();
            }


            return barcodeValue;
        }


        private static bool IsNearBlack(Bgr pixel, double threshold = 9.0)
        {
            return pixel.Blue <= threshold && pixel.Green <= threshold && pixel.Red <= threshold;
        }

        private static Image<Bgr, byte> AdjustGamma(Image<Bgr, byte> input, double gamma)
        {
            var floatImage = input.Convert<Bgr, float>();
            floatImage._Mul(1.0f / 255.0f);
            CvInvoke.Pow(floatImage, gamma, floatImage);
            floatImage._Mul(255.0f);
            return floatImage.Convert<Bgr, byte>();
        }

        private static Rectangle GetCroppedSectionForBarcode(Bitmap bitmap, bool top = false)
        {
            if (top)
            {
                return new Rectangle(0, 0, bitmap.Width, bitmap.Height / 8);
            }
            else
            {
                // 7*H/8 plus H/8 can fall short of H by a few pixels from integer division, so the
                // last rows may be left out but the region never overruns.
                return new Rectangle(0, 7 * bitmap.Height / 8, bitmap.Width, bitmap.Height / 8);
            }
        }

        private static Image<Gray, byte> FilterForBarcode(Image<Bgr, byte> imageCV, Rectangle croppedSection)
        {
            // Ensure cropped section is within image bounds

            if (imageCV.Width < (croppedSection.X + croppedSection.Width) || 
                imageCV.Height < (croppedSection.Y + croppedSection.Height))
            {

                DebugWriteLine("Cropped section exceeds image bounds. Using whole image instead.",false);
                return imageCV.Convert<Gray, byte>();
            }
            else
            {
                // First get ROI, then convert, filter
                using var grayImage = imageCV.GetSubRect(croppedSection).Convert<Gray, byte>().SmoothGaussian(3);
                var binaryImage = new Image<Gray, byte>(grayImage.Size);
                // With the Otsu flag the 128 is ignored and the threshold comes from the histogram
                // of the smoothed region.
                CvInvoke.Threshold(grayImage, binaryImage, 128, 255, ThresholdType.Otsu);
                return binaryImage;
            }

        }
    }
}

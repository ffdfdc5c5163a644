/*
 * Checks ImageProcess on pages drawn with GDI+ by the fixture and converted to Emgu images. Each
 * test draws a case that sits at the edge of a rule, then checks the one number, rectangle, pixel
 * or text that the rule yields.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace TelneDex.Tests
{
    /// <summary>The rules of ImageProcess that the scan callback rests on.</summary>
    public class ImageProcessTests
    {
        [Fact]
        public void GetSkewAngleLeavesOutSteepLines()
        {
            // Nine vertical bars, each 6 by 500, are the steep lines that must not count. The two
            // bars after the rotation are drawn turned 2 degrees.
            var page = WindowFixture.Page(600, 800, Color.White, g =>
            {
                for (var x = 60; x < 560; x += 60)
                {
                    g.FillRectangle(Brushes.Black, x, 250, 6, 500);
                }

                g.RotateTransform(2);
                g.FillRectangle(Brushes.Black, 100, 100, 400, 6);
                g.FillRectangle(Brushes.Black, 100, 160, 400, 6);
            });

            // Drawing with +2 degrees must give an angle near -2, so the sign is the opposite of
            // the GDI+ rotation.
            Assert.InRange(ImageProcess.GetSkewAngle(WindowFixture.ToImage(page)), -2.5, -1.5);
        }

        /// <summary>
        /// The paper spans from 100,100 to the given right and bottom edges. In the first row it
        /// ends inside the squares, so the crop reaches out to them at 27..372 by 27..472. In the
        /// second row it reaches past them, and the crop ends at 391, 491, four pixels inside the
        /// paper edge.
        /// </summary>
        [Theory]
        [InlineData(300, 400, 372, 472)]
        [InlineData(395, 495, 391, 491)]
        public void CropIsWidenedToThreeAlignedReferenceSquares(int paperRight, int paperBottom, int right, int bottom)
        {
            var page = WindowFixture.Page(400, 500, Color.Black, g =>
            {
                g.FillRectangle(Brushes.White, 100, 100, paperRight - 100, paperBottom - 100);
                foreach (var corner in new[] { new Point(20, 20), new Point(364, 20), new Point(20, 464) })
                {
                    // Each reference square is a 14-pixel square with a 1-pixel white outline and
                    // a black inside.
                    g.FillRectangle(Brushes.White, corner.X, corner.Y, 14, 14);
                    g.FillRectangle(Brushes.Black, corner.X + 1, corner.Y + 1, 12, 12);
                }
            });

            var (rect, points) = ImageProcess.GetSimpleCropSizeAfterDeskew(WindowFixture.ToImage(page));

            Assert.Equal(3, points.Count);
            Assert.Equal(Rectangle.FromLTRB(27, 27, right, bottom), rect);
        }

        [Fact]
        public void BlackEdgeFillPaintsANarrowStripAndLeavesAWideOne()
        {
            var page = WindowFixture.Page(400, 500, Color.White, g =>
            {
                g.FillRectangle(Brushes.Black, 0, 0, 10, 500);
                g.FillRectangle(Brushes.Black, 0, 0, 400, 40);
            });
            var image = WindowFixture.ToImage(page);

            ImageProcess.ReplaceBlackEdges_BorderFillStrip(image, 200, 12);

            // The indexer is [row, column]. Row 250, column 5 lies in the 10-pixel left strip,
            // which must turn white. Row 5, column 200 lies in the 40-pixel top strip, which must
            // stay black.
            Assert.Equal(255, image[250, 5].Red);
            Assert.Equal(0, image[5, 200].Red);
        }

        [Fact]
        public void SearchForBarcodeFindsItAtTheTopAndOnAPageTurned90Degrees()
        {
            var top = WindowFixture.ToImage(WindowFixture.Page(600, 800, Color.White, g => g.DrawImage(WindowFixture.Barcode("AT-TOP"), 50, 20)));
            var turned = WindowFixture.ToImage(WindowFixture.Page(600, 800, Color.White, g =>
            {
                // The turned barcode is drawn 90 degrees clockwise from x 590, so it runs down the
                // right side of the page.
                g.TranslateTransform(590, 200);
                g.RotateTransform(90);
                g.DrawImage(WindowFixture.Barcode("TURNED"), 0, 0);
            }));

            Assert.Equal("AT-TOP", ImageProcess.SearchForBarcode(ref top));
            Assert.Equal("TURNED", ImageProcess.SearchForBarcode(ref turned));
        }

        [Fact]
        public void ConvertTo1bppMakesWhiteOnlyAbove128()
        {
            var grey = new Bitmap(2, 1, PixelFormat.Format24bppRgb);
            // A grey of exactly 128 must turn black, so white starts strictly above 128. The
            // second pixel's channels lie on both sides of the cut, yet it must turn white.
            grey.SetPixel(0, 0, Color.FromArgb(128, 128, 128));
            grey.SetPixel(1, 0, Color.FromArgb(255, 132, 0));

            var bits = ImageProcess.ConvertTo1bpp(grey);

            Assert.Equal(PixelFormat.Format1bppIndexed, bits.PixelFormat);
            Assert.Equal(Color.Black.ToArgb(), bits.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bits.GetPixel(1, 0).ToArgb());
        }
    }
}

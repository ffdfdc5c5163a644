/*
 * Drives the shared running window end to end: each test builds a page as a Bitmap, hands it to
 * WindowFixture.Feed, waits on SharedResources.ScansBuf until the program has queued it, then
 * pulls it back over HTTP and checks the image, its headers or the window's status. Settings are
 * changed through PUT calls between scans. The constructor's Reset restores the shipped settings
 * and empties the queue, so each test starts from the same state even though one window serves the
 * whole collection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace TelneDex.Tests
{
    /// <summary>Pages fed to the scanner's stand-in through the feed folder, cleaned by the running
    /// MainWindow and fetched with GET /scanImage.</summary>
    [Collection("window")]
    public class ScanTests
    {
        /// <summary>
        /// One fixture instance is shared by every test in the "window" collection, and xUnit
        /// passes it to each new test class instance.
        /// </summary>
        private readonly WindowFixture m_app;

        public ScanTests(WindowFixture app)
        {
            m_app = app;
            // Runs before every test, undoing settings changes and queued scans left by an earlier
            // one.
            m_app.Reset();
        }

        private HttpResponseMessage Scan(Bitmap page)
        {
            // The count is taken before feeding so the wait below ends when this page arrives, not
            // on scans already queued.
            var count = SharedResources.ScansBuf.Count;
            m_app.Feed(page);
            WindowFixture.WaitFor(() => SharedResources.ScansBuf.Count > count);
            return Fetch();
        }

        private HttpResponseMessage Fetch()
        {
            // Asks for the oldest queued scan as PNG, and a non-200 answer fails here rather than
            // later in the image decode.
            var response = m_app.Send("GET", "/scanImage/type=png");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response;
        }

        private static Bitmap Image(HttpResponseMessage response)
        {
            // Blocks on the body stream and decodes it with GDI+, and the caller disposes the
            // returned Bitmap.
            return new Bitmap(response.Content.ReadAsStreamAsync().Result);
        }

        private static Bitmap BarcodePage(string text)
        {
            // A 500 by 50 CODE_128 code at x 50, y 720, near the bottom of a white 600 by 800
            // sheet.
            return WindowFixture.Page(600, 800, Color.White, g => g.DrawImage(WindowFixture.Barcode(text), 50, 720));
        }

        [Fact]
        public void FedPagesComeBackOldestFirstWithScannerIdTimeStampAndBarcode()
        {
            // Taken before feeding, so the first image's stamp, in Unix milliseconds, must fall
            // between this value and the second image's stamp.
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            m_app.Feed(BarcodePage("FIRST-128"));
            m_app.Feed(BarcodePage("SECOND-128"));
            WindowFixture.WaitFor(() => SharedResources.ScansBuf.Count == 2);

            // Each GET takes the next oldest scan, so the results come back in feed order:
            // FIRST-128, then SECOND-128.
            var first = Fetch();
            var second = Fetch();
            Assert.Equal("FIRST-128", WindowFixture.Header(first, "ScanPrint-BarcodeValue"));
            Assert.Equal("SECOND-128", WindowFixture.Header(second, "ScanPrint-BarcodeValue"));
            Assert.Equal("Scanner1", WindowFixture.Header(first, "ScanPrint-ScannerID"));
            var stamp = long.Parse(WindowFixture.Header(first, "ScanPrint-ImageTimeStamp"));
            Assert.InRange(stamp, before, long.Parse(WindowFixture.Header(second, "ScanPrint-ImageTimeStamp")));
        }

        [Fact]
        public void SkewedPageComesBackLevelAndCutToThePaperOrAsFedWithBothOff()
        {
            // A black background holds a white 500 by 700 sheet rotated 3 degrees about the centre
            // (350, 450), carrying six dark rules at y = -250 to 250 in steps of 100.
            var page = WindowFixture.Page(700, 900, Color.Black, g =>
            {
                g.TranslateTransform(350, 450);
                g.RotateTransform(3);
                g.FillRectangle(Brushes.White, -250, -350, 500, 700);
                for (var y = -250; y < 300; y += 100)
                {
                    g.FillRectangle(Brushes.Black, -200, y, 400, 8);
                }
            });

            using (var level = Image(Scan(page)))
            {
                // Deskew and crop are on in the shipped settings, so the result must be within
                // half a degree of level and cut down from the 700 by 900 input.
                Assert.InRange(ImageProcess.GetSkewAngle(WindowFixture.ToImage(level)), -0.5, 0.5);
                Assert.InRange(level.Width, 550, 575);
                Assert.InRange(level.Height, 750, 775);
            }

            // With both switches off, the image must come back at its fed size.
            m_app.Send("PUT", "/autoDeskew", "false");
            m_app.Send("PUT", "/autoCropScans", "false");
            using (var asFed = Image(Scan(page)))
            {
                Assert.Equal(page.Size, asFed.Size);
            }
        }

        [Fact]
        public void DarkStripAlongAnEdgeIsPaintedInThePageColour()
        {
            var cream = Color.FromArgb(250, 240, 220);
            // A 10 pixel black band runs down the whole left edge of a cream sheet (250, 240,
            // 220).
            var page = WindowFixture.Page(600, 800, cream, g => g.FillRectangle(Brushes.Black, 0, 0, 10, 800));

            using (var scan = Image(Scan(page)))
            {
                // Pixel x 3 lies inside the former black band, and R and B near 250 and 220 show
                // that it was filled with the paper colour.
                var edge = scan.GetPixel(3, 400);
                Assert.InRange(edge.R, 245, 255);
                Assert.InRange(edge.B, 215, 225);
            }
        }

        [Fact]
        public void AfterPutScanPixelDepthOneTheNextScanIsOneBit()
        {
            Assert.Equal(HttpStatusCode.OK, m_app.Send("PUT", "/scanPixelDepth", "1").StatusCode);
            try
            {
                // Byte 24 of a PNG is the IHDR bit depth, which follows the 8 byte signature, the
                // chunk length and type, the width and the height.
                var png = Scan(BarcodePage("DEPTH")).Content.ReadAsByteArrayAsync().Result;
                Assert.Equal(1, png[24]);
            }
            finally
            {
                // Puts the depth back to 24 whether or not the asserts pass.
                m_app.Send("PUT", "/scanPixelDepth", "24");
            }
        }

        [Fact]
        public void FullQueueRejectsThePageUnlessForceScansIsOn()
        {
            // Fills the queue with 20 scans stamped 0 to 19, which the test expects to be the full
            // queue.
            for (var i = 0; i < 20; i++)
            {
                SharedResources.ScansBuf.Add(new Scan { TimeStamp = i });
            }

            m_app.Feed(BarcodePage("REJECTED"));
            WindowFixture.WaitFor(() => SharedResources.FormApp.StatusText.Contains("page rejected"));
            Assert.Equal(Color.Orange, SharedResources.FormApp.StatusColor);
            // The oldest scan is still stamp 0 and the fed file has left the folder, so the page
            // was dropped rather than queued.
            Assert.Equal(0, SharedResources.ScansBuf.GetOldest().TimeStamp);
            Assert.Empty(Directory.GetFiles(m_app.FeedDir));

            m_app.Send("PUT", "/forceScans", "true");
            m_app.Feed(BarcodePage("FORCED"));
            // With forceScans on, the new page evicts stamp 0: the oldest becomes 1 and the count
            // stays at 20.
            WindowFixture.WaitFor(() => SharedResources.ScansBuf.GetOldest().TimeStamp == 1);
            Assert.Equal(20, SharedResources.ScansBuf.Count);
            Assert.Equal("FORCED", SharedResources.CurrentScan.Barcode);
        }

        [Fact]
        public void FileThatIsNotAnImageShowsTheScannerError()
        {
            // The text file is written straight into the folder, bypassing Feed, so it arrives
            // under a non-image name.
            File.WriteAllText(Path.Combine(m_app.FeedDir, "notes.txt"), "not a page");
            WindowFixture.WaitFor(() => SharedResources.FormApp.StatusText == "Scanner error 1, type 0");
            Assert.Equal(Color.Red, SharedResources.FormApp.StatusColor);
        }
    }
}

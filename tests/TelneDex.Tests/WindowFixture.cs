/*
 * Hosts the real program inside the test process. It writes settings.json with a free loopback
 * port, points CYBERSC_FEED_DIR at a private temp folder, runs Program.Main by reflection on an
 * STA thread and waits for /health before any test runs. Tests then reach the program over HTTP
 * through Send, which uses one shared HttpClient, and directly through SharedResources, which
 * Reset clears between tests. Pages enter through Feed as PPM files, and Dispose closes the window
 * on its own thread, joins it and deletes the folder. The assembly attribute turns off parallel
 * tests because all of them share this process-wide state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneDex.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does, on a settings.json of its own beside the tests
    /// (a free port, a health check every 500 ms) and a feed folder of its own for the scanner's
    /// stand-in, and stops it by closing the window.
    /// </summary>
    public class WindowFixture : IDisposable
    {
        /// <summary>
        /// One client serves every request, and it is static so that WaitForHealth can poll before
        /// any instance exists.
        /// </summary>
        private static readonly HttpClient s_client = new HttpClient();

        private readonly Thread m_uiThread;

        /// <summary>
        /// Overwritten by the constructor before Main runs.
        /// </summary>
        public readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public readonly Stopwatch SinceStart = Stopwatch.StartNew();

        public readonly string BaseUrl;

        public readonly string FeedDir = Path.Combine(Path.GetTempPath(), "telnedex-feed-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Counts fed pages so that each file gets a distinct, ordered name: page0001.ppm,
        /// page0002.ppm and so on.
        /// </summary>
        private int m_pages;

        /// <summary>
        /// Read once per test run, and both Settings and Reset start from this text.
        /// </summary>
        public static readonly string ShippedSettings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped-settings.json"));

        public WindowFixture()
        {
            var port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            File.WriteAllText(SettingsPath, Settings(port, 500));
            // Set before Main is invoked so the program uses this folder.
            Environment.SetEnvironmentVariable("CYBERSC_FEED_DIR", FeedDir);

            // Main is non-public, so it is found by reflection on the program's assembly and
            // invoked with no arguments.
            var main = typeof(MainWindow).Assembly.GetType("TelneDex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            m_uiThread = new Thread(() => main.Invoke(null, null));
            // Windows Forms needs a single-threaded apartment for its UI thread.
            m_uiThread.SetApartmentState(ApartmentState.STA);
            m_uiThread.Start();
            // Main blocks while it runs the window, so readiness can only be known from the HTTP
            // API answering.
            WaitForHealth(BaseUrl);
        }

        public static string Settings(int port, int pingInterval)
        {
            // Only the port and the ping interval differ from the shipped file, and every other
            // setting is kept.
            var settings = JObject.Parse(ShippedSettings);
            settings["ApiPort"] = port;
            settings["ApiPingInterval"] = pingInterval;
            return settings.ToString();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, and the listener is stopped at
            // once so the program can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForHealth(string baseUrl)
        {
            WaitFor(() =>
            {
                try
                {
                    // A refused connection surfaces from Result as an AggregateException and
                    // counts as not yet up.
                    return s_client.GetAsync(baseUrl + "/health").Result.StatusCode == HttpStatusCode.OK;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }, "the program did not answer GET /health at " + baseUrl);
        }

        public static void WaitFor(Func<bool> condition, string failure = "timed out")
        {
            // Polls up to 300 times with 100 ms sleeps, about 30 s in all, then checks once more
            // so that a condition which became true during the last sleep still passes.
            for (var i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition(), failure);
        }

        /// <summary>Moves a page into the feed folder as binary PPM, as a person feeding the scanner would.</summary>
        public void Feed(Bitmap page)
        {
            // The page is written under a dot name and renamed when complete, so the .ppm file
            // only appears once all its bytes are in place.
            var temp = Path.Combine(FeedDir, ".page");
            var data = page.LockBits(new Rectangle(Point.Empty, page.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            using (var file = File.Create(temp))
            {
                // Binary PPM header: the magic P6, then width and height, then the maximum sample
                // value 255.
                var header = Encoding.ASCII.GetBytes("P6\n" + page.Width + " " + page.Height + "\n255\n");
                file.Write(header, 0, header.Length);
                // Only width*3 bytes are written per row, because Stride may include padding past
                // them.
                var row = new byte[page.Width * 3];
                for (var y = 0; y < page.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    // GDI+ stores 24 bit pixels as B, G, R, so the first and third bytes of each
                    // triple are swapped into PPM's R, G, B order.
                    for (var x = 0; x < row.Length; x += 3)
                    {
                        (row[x], row[x + 2]) = (row[x + 2], row[x]);
                    }

                    file.Write(row, 0, row.Length);
                }
            }

            // Unlocked only after the file is closed.
            page.UnlockBits(data);
            File.Move(temp, Path.Combine(FeedDir, "page" + (++m_pages).ToString("D4") + ".ppm"));
        }

        /// <summary>A page of the given colour, drawn on.</summary>
        public static Bitmap Page(int width, int height, Color paper, Action<Graphics> draw)
        {
            var page = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(page))
            {
                graphics.Clear(paper);
                draw(graphics);
            }

            return page;
        }

        public static Bitmap Barcode(string text)
        {
            var writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.CODE_128, Options = { Width = 500, Height = 50, Margin = 10 } };
            return writer.Write(text);
        }

        public static Image<Bgr, byte> ToImage(Bitmap bitmap)
        {
            var image = new Image<Bgr, byte>(bitmap.Width, bitmap.Height);
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var colour = bitmap.GetPixel(x, y);
                    // Bgr takes blue, green, red in that order, the reverse of the colour's R, G,
                    // B.
                    image[y, x] = new Bgr(colour.B, colour.G, colour.R);
                }
            }

            return image;
        }

        /// <summary>Puts back the shipped settings and empties the scan queue before each test.</summary>
        public void Reset()
        {
            // A fresh Settings object, so PUT changes made by a previous test are discarded.
            SharedResources.ConfigSettings = JsonConvert.DeserializeObject<Settings>(ShippedSettings);
            SharedResources.CurrentScan = null;
            while (SharedResources.ScansBuf.Count > 0)
            {
                // Drained one at a time through RemoveOldest until Count reaches 0.
                SharedResources.ScansBuf.RemoveOldest();
            }
        }

        public HttpResponseMessage Send(string method, string path, string body = null, string apiKey = null, string baseUrl = null)
        {
            // baseUrl lets a caller address another instance; without it, requests go to the
            // fixture's program.
            var request = new HttpRequestMessage(new HttpMethod(method), (baseUrl ?? BaseUrl) + path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8);
            }

            if (apiKey != null)
            {
                request.Headers.Add("ApiKey", apiKey);
            }

            // Blocks on the result, and non-success status codes are returned rather than thrown.
            return s_client.SendAsync(request).Result;
        }

        public static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            // Returns the first value, or null when the header is absent.
            return response.Headers.TryGetValues(name, out var values) ? values.First() : null;
        }

        public void Dispose()
        {
            var window = SharedResources.FormApp;
            // Close must run on the window's own thread, so it goes through Invoke.
            window.Invoke(new Action(window.Close));
            // Waits up to 10 s for Main to return before the feed folder is removed.
            m_uiThread.Join(10000);
            Directory.Delete(FeedDir, true);
        }
    }

    /// <summary>
    /// Test classes marked Collection("window") share one WindowFixture, created before the first
    /// test and disposed after the last.
    /// </summary>
    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<WindowFixture>
    {
    }
}

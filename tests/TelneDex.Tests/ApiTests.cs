/*
 * Drives the web API of the one shared window over HTTP and checks its status codes, JSON
 * messages, headers, the saved settings file and the shared scan buffer. Each test first resets
 * the fixture, then changes SharedResources directly to set up a case. It then checks both the
 * reply and the state the request leaves behind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelneDex.Tests
{
    /// <summary>The web API of a running MainWindow, spoken to over HTTP on 127.0.0.1.</summary>
    [Collection("window")]
    public class ApiTests
    {
        private readonly WindowFixture m_app;

        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each one; the window
        /// fixture itself is shared by the collection and would otherwise carry settings and scans
        /// between tests.
        /// </summary>
        public ApiTests(WindowFixture app)
        {
            m_app = app;
            m_app.Reset();
        }

        [Fact]
        public void HealthVersionAndConfigAnswer()
        {
            var health = m_app.Send("GET", "/health");
            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            Assert.Equal("success", (string)WindowFixture.Json(health)["status"]);

            var version = WindowFixture.Json(m_app.Send("GET", "/version"));
            Assert.Equal("Version is " + typeof(MainWindow).Assembly.GetName().Version, (string)version["message"]);

            SharedResources.ConfigSettings.ScannerID = "front desk";
            var config = WindowFixture.Json(m_app.Send("GET", "/config"));
            Assert.Equal("front desk", (string)config["ScannerID"]);
            Assert.Equal(200, (int)config["DpiValue"]);
            // The reply must have exactly 25 members, so adding or dropping a setting or field in
            // the config reply breaks this check.
            Assert.Equal(25, config.Count);
            Assert.Equal((string)config["message"], SharedResources.FormApp.StatusText);
        }

        /// <summary>
        /// Each row gives a path, a value that must be accepted, one that must be refused, the
        /// Settings property, and the text that property shows afterwards. For example, PUT /gamma
        /// 101 is refused and 70 is accepted. The odd casing of /dPI relies on route matching that
        /// ignores case.
        /// </summary>
        [Theory]
        [InlineData("/dPI", "300", "123", "DpiValue", "300")]
        [InlineData("/scanPixelDepth", "8", "abc", "ScanModePixelsDepth", "8")]
        [InlineData("/gamma", "70", "101", "Gamma", "70")]
        [InlineData("/autoCropScans", "false", "abc", "AutoCropScans", "False")]
        [InlineData("/autoDeskew", "false", "abc", "AutoDeskew", "False")]
        [InlineData("/autoFillBlackEdges", "false", "abc", "AutoFillBlackEdges", "False")]
        [InlineData("/forceScans", "true", "abc", "ForceScans", "True")]
        [InlineData("/removeWhiteSpecks", "true", "abc", "RemoveWhiteSpecks", "True")]
        public void PutChangesSavesAndShowsASettingAndRefusesABadValue(string path, string good, string bad, string setting, string expected)
        {
            // The property is looked up by name, so the fourth column must match a public Settings
            // property exactly, or property is null and the test throws.
            var property = typeof(Settings).GetProperty(setting);
            object Current() => property.GetValue(SharedResources.ConfigSettings);
            var before = Current();

            var refused = m_app.Send("PUT", path, bad);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.EndsWith(" : " + bad, (string)WindowFixture.Json(refused)["message"]);
            Assert.Equal(before, Current());

            var accepted = m_app.Send("PUT", path, good);
            Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
            // An enum-typed setting is compared by its integer value, so the row gives the number,
            // not the member name. Convert.ToString(false) gives "False", which is why the boolean
            // rows expect capitalised text.
            Assert.Equal(expected, Convert.ToString(Current() is Enum ? (int)Current() : Current()));
            // The setting must be written to the settings file at once, under its own name as a
            // top-level JSON key.
            Assert.Equal(expected, JObject.Parse(File.ReadAllText(m_app.SettingsPath))[setting].ToString());
            Assert.Equal((string)WindowFixture.Json(accepted)["message"], SharedResources.FormApp.StatusText);
            Assert.False(SharedResources.SettingsRemotelyChanged);
        }

        [Fact]
        public void ScanImageHandsOutTheOldestScanAndRefusesOtherTypes()
        {
            // An empty buffer answers 500 with a message, not 404.
            var empty = m_app.Send("GET", "/scanImage/type=png");
            Assert.Equal(HttpStatusCode.InternalServerError, empty.StatusCode);
            Assert.Equal("No image available", (string)WindowFixture.Json(empty)["message"]);

            SharedResources.ScansBuf.Add(new Scan { ScanImage = new Bitmap(40, 30), TimeStamp = 111, ScannerId = "A", Barcode = "CODE1" });
            SharedResources.ScansBuf.Add(new Scan { ScanImage = new Bitmap(50, 20), TimeStamp = 222, ScannerId = "B" });

            // An unsupported type is refused before anything is taken, so both scans stay in the
            // buffer.
            var gif = m_app.Send("GET", "/scanImage/type=gif");
            Assert.Equal(HttpStatusCode.InternalServerError, gif.StatusCode);
            Assert.Equal(2, SharedResources.ScansBuf.Count);

            // The scan with stamp 111 went in first, so it comes out first, and one scan is left
            // after it.
            var png = m_app.Send("GET", "/scanImage/type=png");
            Assert.Equal("image/png", png.Content.Headers.ContentType.MediaType);
            Assert.Equal("111", WindowFixture.Header(png, "ScanPrint-ImageTimeStamp"));
            Assert.Equal("A", WindowFixture.Header(png, "ScanPrint-ScannerID"));
            Assert.Equal("1", WindowFixture.Header(png, "ScanPrint-ImagesLeftCount"));
            Assert.Equal("CODE1", WindowFixture.Header(png, "ScanPrint-BarcodeValue"));
            using (var image = Image.FromStream(png.Content.ReadAsStreamAsync().Result))
            {
                Assert.Equal(new Size(40, 30), image.Size);
            }

            var jpg = m_app.Send("GET", "/scanImage/type=jpg");
            Assert.Equal("image/jpeg", jpg.Content.Headers.ContentType.MediaType);
            Assert.Equal("B", WindowFixture.Header(jpg, "ScanPrint-ScannerID"));
            // A scan without a barcode still sends the header, with an empty value.
            Assert.Equal("", WindowFixture.Header(jpg, "ScanPrint-BarcodeValue"));
            Assert.Equal(0, SharedResources.ScansBuf.Count);
        }

        [Fact]
        public void ScanImageHandsEachScanOutOnceToRequestsAtTheSameTime()
        {
            for (var i = 0; i < 6; i++)
            {
                SharedResources.ScansBuf.Add(new Scan { ScanImage = new Bitmap(600, 800), TimeStamp = i, ScannerId = "A" });
            }

            // Six scans and six requests in parallel: getting back exactly the stamps 0 to 5
            // proves that no scan went out twice and none was lost.
            var fetches = Enumerable.Range(0, 6).Select(_ => Task.Run(() => m_app.Send("GET", "/scanImage/type=png"))).ToArray();
            // The stamps are sorted as strings, which only works while they have one digit; with
            // ten or more scans, "10" would sort before "2".
            var stamps = fetches.Select(fetch => WindowFixture.Header(fetch.Result, "ScanPrint-ImageTimeStamp")).OrderBy(stamp => stamp);

            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, stamps);
            Assert.Equal(0, SharedResources.ScansBuf.Count);
        }

        [Fact]
        public void UnknownPathsAnswerNotFoundWithJson()
        {
            foreach (var method in new[] { "GET", "POST", "PUT" })
            {
                // GET goes without a body; the others send "1".
                var response = m_app.Send(method, "/no/such/thing", method == "GET" ? null : "1");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.StartsWith("Endpoint not found -- ", (string)WindowFixture.Json(response)["message"]);
            }
        }

        [Fact]
        public void ApiKeyAndIpWhitelistGuardEveryEndpoint()
        {
            SharedResources.ConfigSettings.APIKey = "secret";
            // Once a key is set, a request without one is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, m_app.Send("GET", "/health").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, m_app.Send("PUT", "/gamma", "70", "wrong").StatusCode);
            Assert.Equal("Invalid API Key", SharedResources.FormApp.StatusText);
            Assert.Equal(Color.Orange, SharedResources.FormApp.StatusColor);
            // Gamma is still 50 after the refused PUT, so a request with a wrong key must change
            // nothing.
            Assert.Equal(50, SharedResources.ConfigSettings.Gamma);
            Assert.Equal(HttpStatusCode.OK, m_app.Send("GET", "/health", null, "secret").StatusCode);

            // A whitelist that lacks the caller's address gives 403 even with the right key; these
            // requests come from 127.0.0.1.
            SharedResources.ConfigSettings.IPWhitelist.Add("10.1.2.3");
            Assert.Equal(HttpStatusCode.Forbidden, m_app.Send("GET", "/health", null, "secret").StatusCode);
            SharedResources.ConfigSettings.IPWhitelist.Add("127.0.0.1");
            Assert.Equal(HttpStatusCode.OK, m_app.Send("GET", "/health", null, "secret").StatusCode);
        }

        [Fact]
        public void EveryResponseCarriesTheCorsHeaders()
        {
            SharedResources.ConfigSettings.CORS_AllowedOrigins = "http://front.example";
            // Three kinds of reply are checked: a success, an unknown path and a PUT to /dPI with
            // the value 1.
            foreach (var response in new[] { m_app.Send("GET", "/health"), m_app.Send("GET", "/nothing"), m_app.Send("PUT", "/dPI", "1") })
            {
                Assert.Equal("http://front.example", WindowFixture.Header(response, "Access-Control-Allow-Origin"));
                Assert.Equal("GET,PUT", WindowFixture.Header(response, "Access-Control-Allow-Methods"));
            }
        }

        [Fact]
        public void HealthCheckKeepsTheHostAliveWhileTheApiIsUp()
        {
            // Reads the private field by its name, so renaming m_webHost breaks this test.
            var webHost = (NancyWebHost)typeof(MainWindow).GetField("m_webHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SharedResources.FormApp);
            // Sleeps until at least 3500 ms after the fixture started, and never less than 1200
            // ms: at 1000 ms elapsed it sleeps 2500, at 3000 ms it sleeps 1200.
            var wait = 3500 - (int)m_app.SinceStart.ElapsedMilliseconds;
            System.Threading.Thread.Sleep(Math.Max(wait, 1200));
            Assert.True(webHost.IsAlive);
        }

        [Fact]
        public void ScanBufferLetsTheOldestGiveWayWhenFull()
        {
            // Twenty-one scans go into a buffer that holds 20, so the scan with stamp 0 gives way
            // and the oldest left has stamp 1.
            for (var i = 0; i < 21; i++)
            {
                SharedResources.ScansBuf.Add(new Scan { TimeStamp = i });
            }

            Assert.True(SharedResources.ScansBuf.IsFull);
            Assert.Equal(20, SharedResources.ScansBuf.Count);
            Assert.Equal(1, SharedResources.ScansBuf.GetOldest().TimeStamp);
        }
    }
}

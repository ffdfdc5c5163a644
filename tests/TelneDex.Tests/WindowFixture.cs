using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelneDex.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does, on a settings.json of its own beside the tests
    /// (a free port, a health check every 500 ms), and stops it by closing the window.
    /// </summary>
    public class WindowFixture : IDisposable
    {
        private static readonly HttpClient s_client = new HttpClient();

        private readonly Thread m_uiThread;

        public readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public readonly Stopwatch SinceStart = Stopwatch.StartNew();

        public readonly string BaseUrl;

        public static readonly string ShippedSettings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped-settings.json"));

        public WindowFixture()
        {
            var port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            File.WriteAllText(SettingsPath, Settings(port, 500));

            var main = typeof(MainWindow).Assembly.GetType("TelneDex.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            m_uiThread = new Thread(() => main.Invoke(null, null));
            m_uiThread.SetApartmentState(ApartmentState.STA);
            m_uiThread.Start();
            WaitForHealth(BaseUrl);
        }

        public static string Settings(int port, int pingInterval)
        {
            var settings = JObject.Parse(ShippedSettings);
            settings["ApiPort"] = port;
            settings["ApiPingInterval"] = pingInterval;
            return settings.ToString();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForHealth(string baseUrl)
        {
            for (var i = 0; i < 300; i++)
            {
                try
                {
                    if (s_client.GetAsync(baseUrl + "/health").Result.StatusCode == HttpStatusCode.OK)
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("the program did not answer GET /health at " + baseUrl);
        }

        /// <summary>Puts back the shipped settings and empties the scan queue before each test.</summary>
        public void Reset()
        {
            SharedResources.ConfigSettings = JsonConvert.DeserializeObject<Settings>(ShippedSettings);
            while (SharedResources.ScansBuf.Count > 0)
            {
                SharedResources.ScansBuf.RemoveOldest();
            }
        }

        public HttpResponseMessage Send(string method, string path, string body = null, string apiKey = null, string baseUrl = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), (baseUrl ?? BaseUrl) + path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8);
            }

            if (apiKey != null)
            {
                request.Headers.Add("ApiKey", apiKey);
            }

            return s_client.SendAsync(request).Result;
        }

        public static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public static string Header(HttpResponseMessage response, string name)
        {
            return response.Headers.TryGetValues(name, out var values) ? values.First() : null;
        }

        public void Dispose()
        {
            var window = SharedResources.FormApp;
            window.Invoke(new Action(window.Close));
            m_uiThread.Join(10000);
        }
    }

    [CollectionDefinition("window")]
    public class WindowCollection : ICollectionFixture<WindowFixture>
    {
    }
}

/*
 * Hosts the Nancy API in-process. The constructor fills SharedResources, Start launches the
 * listener on its own thread and, when configured, a timer that polls /health, and Stop tears them
 * down. IsAlive reflects the outcome of the last start attempt or health check. Setup failures are
 * shown in a message box and flag a critical error on the main window.
 */
using Nancy.Hosting.Self;
using Nancy;
using System;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using System.Threading;
using System.Windows.Forms;
using System.Net;

namespace TelneDex
{
    public class NancyWebHost
    {
        #region Nested type: Bootstrapper

        /// <summary>
        /// NancyHost is built without a bootstrapper, so Nancy finds this subclass through
        /// discovery. It adds CORS headers to every response, reading the allowed origins from
        /// settings on each request.
        /// </summary>
        public class Bootstrapper : DefaultNancyBootstrapper
        {
            protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
            {
                base.ApplicationStartup(container, pipelines);
                pipelines.AfterRequest += (ctx) =>
                {
                    ctx.Response
                       .WithHeader("Access-Control-Allow-Origin", SharedResources.ConfigSettings.CORS_AllowedOrigins)
                       .WithHeader("Access-Control-Allow-Methods", "GET,PUT")
                       .WithHeader("Access-Control-Allow-Headers", "ScanPrint-ImageTimeStamp, ScanPrint-ScannerID, ScanPrint-ImagesLeftCount, ScanPrint-BarcodeValue")
                       .WithHeader("Access-Control-Allow-Credentials", "false");
                };

            }
        }

        #endregion

        private NancyHost m_nancyHost;

        private Thread m_nancyThread;

        private Uri m_listeningUri;

        private System.Threading.Timer m_healthCheckTimer;
        /// <summary>
        /// Starts as true, so it reads alive before the listener has been started.
        /// </summary>
        public bool IsAlive { get; private set; } = true;

        public bool SkipHealthCheck { get; set; }

        /// <summary>
        /// Must run before Start and before any request, because the routes and the health check
        /// read the settings, window and buffer set here. The buffer is created with the value 20.
        /// </summary>
        public NancyWebHost(MainWindow formApp, Settings settings)
        {
            SharedResources.FormApp = formApp;
            SharedResources.ConfigSettings = settings;
            SharedResources.ScansBuf = new ScanBuffer(20);
        }

        public void Start()
        {
            try
            {
                m_nancyThread = new Thread(StartNancyInternal);
                m_nancyThread.Start();

                // The interval is in milliseconds, and zero or less means no timer. The first
                // check waits 2000 ms to give the listener thread time to start.
                var interval = SharedResources.ConfigSettings.ApiPingInterval;
                if (interval > 0)
                {
                    var dueTime = 2000;

                    m_healthCheckTimer = new System.Threading.Timer(CheckHealth, null, dueTime, interval);
                }
            }
            catch (Exception ex)
            {
                IsAlive = false;
                var errMsg = "Error creating the Nancy Web Host thread\n\n" + ex.Message;
                MessageBox.Show(errMsg, SharedResources.FormApp.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Console.WriteLine(errMsg + Environment.NewLine);
                SharedResources.FormApp.CriticalErrorOccured = true;
            }
        }

        private void StartNancyInternal()
        {
            try
            {
                var useHttps = SharedResources.ConfigSettings.UseHttps;
                var protocol = useHttps ? "https" : "http";
                var apiBaseUrl = SharedResources.ConfigSettings.BaseApiUrl;
                var apiBasePort = SharedResources.ConfigSettings.ApiPort.ToString();

                m_listeningUri = new Uri(protocol + "://" + apiBaseUrl + ":" + apiBasePort);
                Console.WriteLine(" APi listeningUri URL : " + m_listeningUri);

                var config = new HostConfiguration();
                // For HTTPS the URL reservation is created automatically and localhost is not
                // rewritten, so the host stays exactly as configured.
                if (useHttps)
                {
                    config.UrlReservations.CreateAutomatically = true;
                    config.RewriteLocalhost = false;
                }

                m_nancyHost = new NancyHost(config, m_listeningUri);
                m_nancyHost.Start();

                IsAlive = true;
            }
            catch (Exception ex)
            {
                IsAlive = false;
                var errMsg = "Error starting the Nancy Internal Web Host\n\n" + ex.Message;
                MessageBox.Show(errMsg, SharedResources.FormApp.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Console.WriteLine(errMsg + Environment.NewLine);
                SharedResources.FormApp.CriticalErrorOccured = true;
            }
        }

        /// <summary>
        /// Stops the listener, aborts its thread and disposes the timer. Each step skips quietly if
        /// that part was never created.
        /// </summary>
        public void Stop()
        {
            m_nancyHost?.Stop();
            m_nancyThread?.Abort();
            IsAlive = false;
            m_healthCheckTimer?.Dispose();
        }

        /// <summary>
        /// Runs on a timer thread. It sends a GET to the health route, adding the API key when one
        /// is set so the before-hook admits it. Success sets IsAlive; a WebException clears it and
        /// is logged.
        /// </summary>
        private void CheckHealth(object state)
        {
            //Should we skip this test ?
            if (this.SkipHealthCheck || SharedResources.ConfigSettings.ApiPingInterval == 0)
            {
                return;
            }

            try
            {
                using (WebClient cli = new WebClient())
                {
                    if (SharedResources.ConfigSettings.APIKey?.Length > 0)
                    {
                        cli.Headers.Add("APIKey", SharedResources.ConfigSettings.APIKey);
                    }

                    cli.DownloadString(m_listeningUri + "health");
                    this.IsAlive = true;
                }
            }
            catch (WebException webEx)
            {
                this.IsAlive = false;
                Console.WriteLine(webEx.Message);
            }
        }
    }
}

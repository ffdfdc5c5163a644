using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;

namespace TelneDex
{
    /// <summary>
    /// The main window: loads settings.json, starts the web API and the scanner, cleans each scanned
    /// page and queues it, and shows one status line, which the API's and the driver's threads set too.
    /// </summary>
    public class MainWindow : Form
    {
        private readonly Label m_statusLabel;

        private readonly string m_settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        private readonly object m_configLock = new object();

        private NancyWebHost m_webHost;

        private string m_statusText = string.Empty;

        private Color m_statusColor = SystemColors.ControlText;

        private bool m_criticalErrorOccured;

        /// <summary>
        /// Rows of a page that the driver hands to the part callback before it scans the rest.
        /// </summary>
        private const int PartScanRows = 100;

        // The driver keeps these callbacks, so they are held here for as long as the window lives.
        private CyberCs.ScanDataCallback m_scanCallback;

        private CyberCs.ScanPartDataCallback m_partScanCallback;

        private CyberCs.ErrorReportCallback m_errorCallback;

        private bool m_scannerStarted;

        public MainWindow()
        {
            Text = typeof(Program).Assembly.GetName().Name;
            ClientSize = new Size(480, 60);
            m_statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(m_statusLabel);
            Load += MainWindow_Load;
            FormClosing += MainWindow_FormClosing;
        }

        /// <summary>
        /// The status line; may be set from any thread.
        /// </summary>
        public string StatusText
        {
            get { return m_statusText; }
            set
            {
                m_statusText = value;
                ShowStatus();
            }
        }

        /// <summary>
        /// The colour of the status line; may be set from any thread.
        /// </summary>
        public Color StatusColor
        {
            get { return m_statusColor; }
            set
            {
                m_statusColor = value;
                ShowStatus();
            }
        }

        /// <summary>
        /// Set when the web API fails; the status line then shows the failure in red.
        /// </summary>
        public bool CriticalErrorOccured
        {
            get { return m_criticalErrorOccured; }
            set
            {
                m_criticalErrorOccured = value;
                if (value)
                {
                    StatusText = "Critical error: the web API failed, see the console";
                    StatusColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Shows the message and, when the web API changed the settings, saves them to settings.json
        /// and calibrates the scanner again.
        /// </summary>
        public void UpdateScannerConfig(string message)
        {
            var calibrated = true;
            lock (m_configLock)
            {
                if (SharedResources.SettingsRemotelyChanged)
                {
                    JsonFileSerializer<Settings>.SerializeToFile(SharedResources.ConfigSettings, m_settingsPath);
                    SharedResources.SettingsRemotelyChanged = false;
                    calibrated = !m_scannerStarted || CalibrateScanner();
                }
            }

            StatusText = calibrated ? message : message + ", but the scanner refused the calibration";
            StatusColor = calibrated ? SystemColors.ControlText : Color.Red;
        }

        private void ShowStatus()
        {
            if (m_statusLabel.IsHandleCreated && m_statusLabel.InvokeRequired)
            {
                m_statusLabel.BeginInvoke(new Action(ShowStatus));
                return;
            }

            m_statusLabel.Text = m_statusText;
            m_statusLabel.ForeColor = m_statusColor;
        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            var settings = JsonFileSerializer<Settings>.DeserializeFromFile(m_settingsPath);
            StatusText = "Web API on port " + settings.ApiPort;
            m_webHost = new NancyWebHost(this, settings);
            m_webHost.Start();
            StartScanner();
        }

        /// <summary>
        /// Hands the driver its callbacks and calibration; a failure shows in red and the web API goes on.
        /// </summary>
        private void StartScanner()
        {
            m_scanCallback = OnScan;
            m_partScanCallback = OnPartScan;
            m_errorCallback = OnScannerError;
            try
            {
                var steps = new[] { PartScanRows };
                m_scannerStarted = CyberCs.ScInit(m_scanCallback, m_errorCallback) == 0
                    && CalibrateScanner()
                    && CyberCs.ScSetupPartScan(steps, steps.Length, m_partScanCallback) == 0;
                if (!m_scannerStarted)
                {
                    ShowError("The scanner did not start");
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                ShowError("The scanner driver could not be loaded: " + ex.Message);
            }
        }

        private static bool CalibrateScanner()
        {
            var settings = SharedResources.ConfigSettings;
            return CyberCs.ScSCalibrate(CalibrationSettings.Dpi, (int)settings.DpiValue) == 0
                && CyberCs.ScSCalibrate(CalibrationSettings.PixelDepth, (int)settings.ScanModePixelsDepth) == 0
                && CyberCs.ScSCalibrate(CalibrationSettings.Gamma, settings.Gamma) == 0;
        }

        private void ShowError(string message)
        {
            StatusText = message;
            StatusColor = Color.Red;
        }

        /// <summary>
        /// Takes the page while the queue has room, or when ForceScans lets the oldest scan give way.
        /// </summary>
        private bool OnPartScan(ref CyberImg data)
        {
            if (!SharedResources.ScansBuf.IsFull || SharedResources.ConfigSettings.ForceScans)
            {
                return true;
            }

            CyberCs.ScRejectPaper();
            StatusText = "The scan queue is full (" + SharedResources.ScansBuf.Count + " waiting): page rejected";
            StatusColor = Color.Orange;
            return false;
        }

        /// <summary>
        /// Cleans the scanned page as the settings ask and queues it.
        /// </summary>
        private void OnScan(ref CyberImg data)
        {
            try
            {
                var settings = SharedResources.ConfigSettings;
                var dpi = (int)settings.DpiValue;
                var image = ToImage(data);
                if (settings.AutoDeskew)
                {
                    image = image.Rotate(ImageProcess.GetSkewAngle(image), new Bgr(0, 0, 0));
                }

                if (settings.AutoCropScans)
                {
                    var (rect, _) = ImageProcess.GetSimpleCropSizeAfterDeskew(image, dpi, settings.CropEdgeTolerance, settings.CropNoiseFilterSize, settings.HoriZontalCropBorder, settings.VerticalCropBorder);
                    image = image.GetSubRect(rect);
                }

                if (settings.AutoFillBlackEdges)
                {
                    ImageProcess.ReplaceBlackEdges_BorderFillStrip(image, dpi, settings.MaxFillBlackEdgeWidth);
                }

                if (settings.RemoveWhiteSpecks)
                {
                    image = ImageProcess.RemoveWhiteSpecks(image, new Size(settings.CropNoiseFilterSize, settings.CropNoiseFilterSize));
                }

                var barcode = settings.DoBarcodeSearch ? ImageProcess.SearchForBarcode(ref image) : null;
                var bitmap = image.ToBitmap();
                if (settings.ScanModePixelsDepth == ScanModePixels.BlackAndWhite)
                {
                    bitmap = ImageProcess.ConvertTo1bpp(bitmap);
                }

                var scan = new Scan
                {
                    ScanImage = bitmap,
                    TimeStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ScannerId = settings.ScannerID,
                    Barcode = barcode
                };
                SharedResources.CurrentScan = scan;
                SharedResources.ScansBuf.Add(scan);
                StatusText = "A scan arrived; " + SharedResources.ScansBuf.Count + " waiting";
                StatusColor = SystemColors.ControlText;
            }
            catch (Exception ex)
            {
                ShowError("The scan could not be processed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the driver's B,G,R or grey rows into a colour image.
        /// </summary>
        private static unsafe Image<Bgr, byte> ToImage(CyberImg data)
        {
            var image = new Image<Bgr, byte>(data.Width, data.Height);
            var pixels = image.Data;
            var channels = data.BitsPerPixel / 8;
            for (var y = 0; y < data.Height; y++)
            {
                var row = (byte*)data.Data + (long)y * data.Stride;
                for (var x = 0; x < data.Width; x++)
                {
                    for (var c = 0; c < 3; c++)
                    {
                        pixels[y, x, c] = row[x * channels + (channels == 3 ? c : 0)];
                    }
                }
            }

            return image;
        }

        private void OnScannerError(int error, int type)
        {
            ShowError("Scanner error " + error + ", type " + type);
        }

        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_webHost?.Stop();
        }
    }
}

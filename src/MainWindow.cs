using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TelneDex
{
    /// <summary>
    /// The main window: loads settings.json, starts the web API and shows one status line, which
    /// the API's threads set too.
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
        /// Shows the message and, when the web API changed the settings, saves them to settings.json.
        /// </summary>
        public void UpdateScannerConfig(string message)
        {
            lock (m_configLock)
            {
                if (SharedResources.SettingsRemotelyChanged)
                {
                    JsonFileSerializer<Settings>.SerializeToFile(SharedResources.ConfigSettings, m_settingsPath);
                    SharedResources.SettingsRemotelyChanged = false;
                }
            }

            StatusText = message;
            StatusColor = SystemColors.ControlText;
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
        }

        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_webHost?.Stop();
        }
    }
}

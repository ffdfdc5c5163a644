/*
 * Static state shared by the host, the API routes and the main window. NancyWebHost's constructor
 * sets the settings, window and buffer before the API starts.
 */
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace TelneDex
{
    public static class SharedResources
    {
        public static Settings ConfigSettings { get; set; }

        public static bool SettingsRemotelyChanged { get; set; }

        public static MainWindow FormApp { get; set; }

        public static ScanBuffer ScansBuf { get; set; }

        public static Scan CurrentScan { get; set; }

    }
}

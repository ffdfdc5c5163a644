using System.Collections.Generic;

namespace TelneDex
{
    /// <summary>
    /// The scan resolutions, in dots per inch.
    /// </summary>
    public enum DPI
    {
        Dpi200 = 200,
        Dpi300 = 300
    }

    /// <summary>
    /// The scan modes, in bits per pixel.
    /// </summary>
    public enum ScanModePixels
    {
        BlackAndWhite = 1,
        Grey = 8,
        Colour = 24
    }

    /// <summary>
    /// The program's settings, loaded from settings.json beside the program and saved back there
    /// when the web API changes them.
    /// </summary>
    public class Settings
    {
        public string APIKey { get; set; }

        public List<string> IPWhitelist { get; set; } = new List<string>();

        public string CORS_AllowedOrigins { get; set; }

        public string BaseApiUrl { get; set; }

        public int ApiPort { get; set; }

        public bool UseHttps { get; set; }

        /// <summary>
        /// Milliseconds between the web API's health checks; 0 turns them off.
        /// </summary>
        public int ApiPingInterval { get; set; }

        public bool ShouldRunHidden { get; set; }

        public bool ShowReHideWarning { get; set; }

        public bool DisbleSettingsMenu { get; set; }

        public string ScannerID { get; set; }

        public string RawScanFilesLocation { get; set; }

        public int ScanSaveWarningTimeOut { get; set; }

        public int DefaultMarginsPercent { get; set; }

        public int Gamma { get; set; }

        public DPI DpiValue { get; set; }

        public ScanModePixels ScanModePixelsDepth { get; set; }

        public bool AutoCropScans { get; set; }

        public bool AutoDeskew { get; set; }

        public bool AutoFillBlackEdges { get; set; }

        public int CropEdgeTolerance { get; set; }

        public int MaxFillBlackEdgeWidth { get; set; }

        public int HoriZontalCropBorder { get; set; }

        public int VerticalCropBorder { get; set; }

        public int CropNoiseFilterSize { get; set; }

        public bool RemoveWhiteSpecks { get; set; }

        public bool ForceScans { get; set; }

        public bool DoBarcodeSearch { get; set; }
    }
}

/*
 * Plain holder for one captured image together with the timestamp, scanner ID and barcode sent
 * with it.
 */
using System.Drawing;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace TelneDex
{
    public class Scan
    {
        public Bitmap ScanImage { get; set; }

        public long TimeStamp { get; set; }

        public string ScannerId { get; set; }

        public string Barcode { get; set; }

    }

}

/*
 * Holds the screen capture step's settings: the kind of capture, the output path, overwrite, a
 * dataset name, and the desktop index and region. Numbers are stored as strings that default to
 * "0" and are read through the R-prefixed properties, which convert them on every read.
 */
using System;

namespace BelveNex.Plugins.OCR.Binders.Image
{
    public enum CaptureType
    {
        PrimaryScreen,
        VirtualScreen,
        ActiveWindow,
        Desktop,
        Region
    }

    public class CaptureScreenBinder
    {
        public CaptureType CaptureType { get; set; }
        public string DestinationImage { get; set; }
        public string RDestinationImage => DestinationImage;
        public bool Overwrite { get; set; }
        public string Dataset { get; set; }
        /// <summary>The desktop's index, counted from 0.</summary>
        public string Desktop { get; set; } = "0";
        /// <summary>
        /// Convert.ToInt32 gives 0 for null and throws FormatException for text such as "1.5" or
        /// "abc".
        /// </summary>
        public int RDesktop => Convert.ToInt32(Desktop);
        public string Top { get; set; } = "0";
        public int RTop => Convert.ToInt32(Top);
        public string Left { get; set; } = "0";
        public int RLeft => Convert.ToInt32(Left);
        public string Width { get; set; } = "0";
        public int RWidth => Convert.ToInt32(Width);
        public string Hight { get; set; } = "0";
        public int RHight => Convert.ToInt32(Hight);
    }
}

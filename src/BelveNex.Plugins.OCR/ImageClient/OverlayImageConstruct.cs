/*
 * Holds the settings that ImageClient's overlay methods read: file paths, text and font for the
 * drawn item, its size, and either a named position with padding or a free X and Y.
 */
using System.Drawing;
using BelveNex.Plugins.OCR.Binders.Image;

namespace BelveNex.Plugins.OCR.ImageClient
{
    /// <summary>What to draw on a source image, and where.</summary>
    public class OverlayImageConstruct
    {
        public string SourceImage { get; set; }
        public string OverlayImage { get; set; }
        public string OverlayString { get; set; }
        public string Font { get; set; }
        public Color Color { get; set; }
        public float Size { get; set; }
        public FontStyle MyFontStyle { get; set; }
        public OverlayImagePosition OverlayImagePosition { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int PadX { get; set; }
        public int PadY { get; set; }
        /// <summary>
        /// Width and Height size only an overlay image, which is stretched to them; drawn text uses
        /// its measured size instead.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

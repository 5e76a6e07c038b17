/*
 * Captures the primary screen, the whole virtual screen, one monitor or any rectangle into an
 * image file. The first three look up their bounds, record them in public static fields and pass
 * them to CaptureSpecificSize. CaptureSpecificSize copies those screen pixels into a 32-bit ARGB
 * bitmap and saves it in the given format.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BelveNex.Plugins.OCR.Capture
{
    /// <summary>
    /// Captures screens and regions of them to image files, and keeps the figures of the last capture.
    /// </summary>
    public static class ScreenCaptureClient
    {
        /// <summary>
        /// These fields are shared by every caller and stay 0 until a capture of that kind has run;
        /// each later capture overwrites them.
        /// </summary>
        public static int primaryScreenWidth, primaryScreenHeight;
        public static int virtualScreenTop, virtualScreenLeft, virtualScreenWidth, virtualScreenHeight;

        /// <summary>The bounds of the desktop last captured.</summary>
        public static int Top, Left, Width, Height;

        public static void CapturePrimaryScreen(string path, ImageFormat format)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            primaryScreenWidth = bounds.Width;
            primaryScreenHeight = bounds.Height;
            CaptureSpecificSize(path, format, bounds);
        }

        public static void CaptureVirtualScreen(string path, ImageFormat format)
        {
            Rectangle bounds = SystemInformation.VirtualScreen;
            // Top and Left are screen coordinates and can be negative when a monitor sits to the
            // left of or above the primary one.
            virtualScreenTop = bounds.Top;
            virtualScreenLeft = bounds.Left;
            virtualScreenWidth = bounds.Width;
            virtualScreenHeight = bounds.Height;
            CaptureSpecificSize(path, format, bounds);
        }

        /// <summary>The screen of that index, counted from 0.</summary>
        public static void CaptureSpecificDesktop(string path, ImageFormat format, int index)
        {
            // Screen.AllScreens is an array, so an index past the last screen, such as 2 with two
            // monitors, throws IndexOutOfRangeException.
            Rectangle bounds = Screen.AllScreens[index].Bounds;
            Top = bounds.Top;
            Left = bounds.Left;
            Width = bounds.Width;
            Height = bounds.Height;
            CaptureSpecificSize(path, format, bounds);
        }

        public static void CaptureSpecificSize(string path, ImageFormat format, Rectangle region)
        {
            // A region with zero width or height makes the Bitmap constructor throw
            // ArgumentException before anything is captured.
            using (var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.CopyFromScreen(region.Location, Point.Empty, region.Size);
                bitmap.Save(path, format);
            }
        }
    }
}

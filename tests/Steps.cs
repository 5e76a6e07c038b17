/*
 * Runs activities the way the host does, and makes or reads the image files they work on. Tests
 * call NewFolder once, Draw their inputs, point a binder at them with Files, call Run, then read
 * results with Pixel or Code.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.Runtime;
using BelveNex.Plugins.Runtime;

namespace OCR.Tests
{
    /// <summary>Runs steps the way the host does, on files made in a fresh folder.</summary>
    public static class Steps
    {
        public static StepResult Run(string activity, object binder, bool continueOnError = false)
        {
            // A new runtime is created for each call, so no state carries over from one run to the
            // next.
            var runtime = new OCRPluginRuntime();
            return runtime.Execute(runtime.FindActivity(activity), binder, continueOnError);
        }

        /// <summary>The binder with its source and destination in that folder.</summary>
        public static T Files<T>(T binder, string dir, string source, string destination) where T : FileOptionsFilterBinder
        {
            binder.SourceImage = Path.Combine(dir, source);
            binder.DestinationImage = Path.Combine(dir, destination);
            return binder;
        }

        public static string NewFolder()
        {
            // The "N" format gives a GUID of 32 hex digits without hyphens, which makes a unique
            // folder name for each call.
            string folder = Path.Combine(Path.GetTempPath(), "ocr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Draw(string path, int width, int height, Color color, Action<Graphics> draw = null)
        {
            // Parent folders such as "in" or "needles" are created on demand, so a test can draw
            // straight into a nested path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Clear sets every pixel, including alpha, to the colour; the optional
                    // callback then draws over it.
                    g.Clear(color);
                    draw?.Invoke(g);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static Color Pixel(string path, int x, int y)
        {
            // Disposing the bitmap releases the file once the pixel is read.
            using (var bitmap = new Bitmap(path))
                return bitmap.GetPixel(x, y);
        }

        public static Enum Code(StepResult result)
        {
            // This needs a result whose Error is an ActivityException; for any other error type
            // the cast fails.
            return ((ActivityException)result.Error).Code;
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Resources.Plugins.OCR;
using Xunit;
using static OCR.Tests.Steps;

namespace OCR.Tests
{
    /// <summary>A borderless magenta form at 100,80 (200x120) with a cyan 40x20 patch at 50,30 in it, holding the X input focus.</summary>
    public sealed class ShownForm : IDisposable
    {
        public static readonly Rectangle Bounds = new Rectangle(100, 80, 200, 120);
        private readonly Form form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = Bounds.Location, Size = Bounds.Size, BackColor = Color.Magenta, ShowInTaskbar = false };

        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
        [DllImport("libX11")] private static extern int XSync(IntPtr display, bool discard);

        public ShownForm()
        {
            var shown = new ManualResetEventSlim();
            form.Controls.Add(new Panel { BackColor = Color.Cyan, Location = new Point(50, 30), Size = new Size(40, 20) });
            form.Shown += (s, e) => shown.Set();
            // The form runs its own message loop on this thread, so it stays live while the tests
            // run. Being a background thread, it does not hold the process open.
            var thread = new Thread(() => Application.Run(form)) { IsBackground = true };
            thread.Start();
            // A timeout fails the fixture instead of hanging it.
            Assert.True(shown.Wait(20000), "the form was not shown");
            Thread.Sleep(500);
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // The handle is read through Invoke, on the thread that owns the form. 2 is
            // RevertToParent and zero is CurrentTime in Xlib.
            XSetInputFocus(display, (IntPtr)form.Invoke(new Func<IntPtr>(() => form.Handle)), 2, IntPtr.Zero);
            // This flushes the focus request to the X server before the tests start capturing.
            XSync(display, false);
        }

        public void Dispose()
        {
            // Closing on the form's own thread ends Application.Run there.
            form.Invoke(new Action(form.Close));
        }
    }

    /// <summary>
    /// xUnit builds one ShownForm for all tests of the class and disposes it after the last.
    /// </summary>
    public class CaptureTests : IClassFixture<ShownForm>
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test calls NewFolder.
        /// </summary>
        private readonly string dir = NewFolder();

        private CaptureScreenBinder Binder(CaptureType type, string file)
        {
            return new CaptureScreenBinder { CaptureType = type, DestinationImage = Path.Combine(dir, file), Dataset = "shot" };
        }

        [Fact]
        public void CaptureARegionHoldsWhatIsOnTheScreenThere()
        {
            var binder = Binder(CaptureType.Region, "region.png");
            binder.Left = "120";
            binder.Top = "90";
            binder.Width = "100";
            binder.Hight = "60";

            var result = Run("CaptureScreenActivity", binder);

            Assert.Null(result.Error);
            // The row holds destination, format, then Top before Left, each figure as a string.
            Assert.Equal(new object[] { binder.DestinationImage, ImageFormat.Png, "90", "120", "100", "60" }, result.Datasets["shot"].Rows[0]);
            using (var shot = new Bitmap(binder.DestinationImage))
            {
                Assert.Equal(new Size(100, 60), shot.Size);
                // Shot (40,25) is screen (160,115), which is form (60,35), inside the cyan patch
                // at 50..90 by 30..50. Shot (5,5) is form (25,15), which is magenta.
                Assert.Equal(Color.Cyan.ToArgb(), shot.GetPixel(40, 25).ToArgb());
                Assert.Equal(Color.Magenta.ToArgb(), shot.GetPixel(5, 5).ToArgb());
            }
        }

        [Theory]
        [InlineData(CaptureType.PrimaryScreen, "primary.jpg")]
        [InlineData(CaptureType.VirtualScreen, "virtual.bmp")]
        [InlineData(CaptureType.Desktop, "desktop.gif")]
        [InlineData(CaptureType.ActiveWindow, "window.tif")]
        public void EachCaptureTypeGivesTheFiguresOfWhatItTook(CaptureType type, string file)
        {
            // Only ActiveWindow expects the form, which the fixture focused. Desktop and
            // VirtualScreen are expected to match the primary screen, so a single screen is
            // assumed.
            Rectangle expected = type == CaptureType.ActiveWindow ? ShownForm.Bounds : Screen.PrimaryScreen.Bounds;

            var result = Run("CaptureScreenActivity", Binder(type, file));

            Assert.Null(result.Error);
            var row = result.Datasets["shot"].Rows[0];
            Assert.Equal(new object[] { expected.Top.ToString(), expected.Left.ToString(), expected.Width.ToString(), expected.Height.ToString() },
                new[] { row[2], row[3], row[4], row[5] });
            using (var shot = Image.FromFile(Path.Combine(dir, file)))
            {
                Assert.Equal(expected.Size, shot.Size);
                // The format in the row must match the one the saved file decodes as.
                Assert.Equal(row[1], shot.RawFormat);
            }
        }

        [Fact]
        public void AnExistingDestinationOrAMissingFolderIsRefused()
        {
            string existing = Draw(Path.Combine(dir, "old.png"), 2, 2, Color.Red);
            var refused = Run("CaptureScreenActivity", Binder(CaptureType.PrimaryScreen, "old.png"));
            Assert.Equal(ScreenCaptureError.OutputFileExistsError, Code(refused));
            // The existing file is still 2x2, which shows the refused capture did not overwrite
            // it.
            Assert.Equal(new Size(2, 2), Image.FromFile(existing).Size);

            // The folder "nowhere" is never created, so the destination's folder does not exist.
            var missing = Run("CaptureScreenActivity", Binder(CaptureType.PrimaryScreen, "nowhere/shot.png"));
            Assert.Equal(ScreenCaptureError.DestinationFileDirectoryNotSpecifiedError, Code(missing));
            Assert.Equal(R.DirectoryNotExist, missing.Error.Message);
        }
    }
}

/*
 * Captures part of the screen to an image file and, if a dataset name is given, records the file
 * name, format and captured bounds in that dataset. All settings come from the binder. The
 * destination path is checked first, then the image format is chosen from the file extension. Then
 * the capture branch for the chosen CaptureType runs and fills the four bounds strings, and
 * finally the dataset row is written. Capture exceptions are wrapped in an ActivityException and
 * handed to Muffle, and Progress is raised in steps of 30, 50, 80 and 95.
 */
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.Capture;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BelveNex.Resources.Plugins.OCR;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    /// <summary>
    /// The attribute binds this runtime to CaptureScreenActivity, and ExecuteStep is the only work
    /// it does.
    /// </summary>
    [ActivityRuntime(Executes = typeof(CaptureScreenActivity))]
    public class CaptureScreenRuntime : ImageRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            CaptureScreenBinder binder = (CaptureScreenBinder)args.Binder;

            CaptureType captureType = binder.CaptureType;
            // A null destination becomes empty, so the EndsWith calls below cannot throw and the
            // path checks are skipped.
            string destinationImage = binder.RDestinationImage ?? string.Empty;
            bool overWrite = binder.Overwrite;
            string dataSet = binder.Dataset;

            // These stay empty if no capture branch matches, and are then written to the dataset
            // as empty strings.
            string top = string.Empty;
            string left = string.Empty;
            string width = string.Empty;
            string height = string.Empty;

            DataSet dsOutput = null;
            // dsOutput is built only when a dataset name is set, and both uses at the end test the
            // same condition, so the null value is never dereferenced.
            if (!string.IsNullOrEmpty(dataSet))
            {
                dsOutput = new DataSet(new string[]
                {
                    "FileName"
                    ,"ImageFormat"
                    ,"Top"
                    ,"Left"
                    ,"Width"
                    ,"Height"
                });
            }
            ImageFormat imageFormat;
            if (!string.IsNullOrEmpty(destinationImage))
            {
                // With Overwrite off, an existing file stops the activity before anything is
                // captured.
                if (!overWrite)
                {
                    if (File.Exists(destinationImage))
                        throw new ActivityException(ScreenCaptureError.OutputFileExistsError, R.ErrorFileAlreadyExist_f, destinationImage);
                }
                bool directoryExists = true;
                FileInfo fileInfo;
                // The FileInfo constructor and DirectoryName can throw on a malformed path, and
                // any exception here is reported as an invalid destination path.
                try
                {
                    fileInfo = new FileInfo(destinationImage);
                    directoryExists = Directory.Exists(fileInfo.DirectoryName);
                    DirectoryInfo directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
                }
                catch (Exception)
                {
                    throw new ActivityException(ScreenCaptureError.DestinationFilePathIsInvalidError, R.AccessDenied);
                }
                // The target folder must already exist, because this code never creates it.
                if (!directoryExists)
                    throw new ActivityException(ScreenCaptureError.DestinationFileDirectoryNotSpecifiedError, R.DirectoryNotExist);
                if (string.IsNullOrEmpty(fileInfo.Name))
                    throw new ActivityException(ScreenCaptureError.DestinationFileDirectoryNotSpecifiedError, R.FinenameMissing);
            }
            // Png is the default and the last matching suffix wins, compared case-insensitively:
            // "shot.JPG" gives Jpeg, while "shot.jpeg", "shot.tiff" or an empty path keep Png.
            imageFormat = ImageFormat.Png;
            if (destinationImage.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase)) imageFormat = ImageFormat.Png;
            if (destinationImage.EndsWith(".gif", StringComparison.CurrentCultureIgnoreCase)) imageFormat = ImageFormat.Gif;
            if (destinationImage.EndsWith(".bmp", StringComparison.CurrentCultureIgnoreCase)) imageFormat = ImageFormat.Bmp;
            if (destinationImage.EndsWith(".tif", StringComparison.CurrentCultureIgnoreCase)) imageFormat = ImageFormat.Tiff;
            if (destinationImage.EndsWith(".jpg", StringComparison.CurrentCultureIgnoreCase)) imageFormat = ImageFormat.Jpeg;

            Progress = 30;

            try
            {
                Progress = 50;

                // Each branch tests the single captureType value, so at most one capture runs.
                if (captureType == CaptureType.PrimaryScreen)
                {
                    Log(R.ActivityPrimaryScreenCapture, destinationImage);

                    ScreenCaptureClient.CapturePrimaryScreen(destinationImage, imageFormat);
                    // The primary screen is reported at origin 0,0, with its size read from static
                    // fields of ScreenCaptureClient after the capture.
                    top = "0";
                    left = "0";
                    width = ScreenCaptureClient.primaryScreenWidth.ToString();
                    height = ScreenCaptureClient.primaryScreenHeight.ToString();
                }
                if (captureType == CaptureType.VirtualScreen)
                {
                    Log(R.ActivityVirtulaScreenCapture, destinationImage);

                    ScreenCaptureClient.CaptureVirtualScreen(destinationImage, imageFormat);
                    // The virtual-screen bounds are read back from ScreenCaptureClient's static
                    // fields after the capture call fills them.
                    top = Capture.ScreenCaptureClient.virtualScreenTop.ToString();
                    left = Capture.ScreenCaptureClient.virtualScreenLeft.ToString();
                    width = Capture.ScreenCaptureClient.virtualScreenWidth.ToString();
                    height = Capture.ScreenCaptureClient.virtualScreenHeight.ToString();
                }
                if (captureType == CaptureType.ActiveWindow)
                {
                    Log(R.ActivityActiveWindow, destinationImage);

                    IntPtr handle = IntPtr.Zero;

                    ScreenCapture.CaptureWindowToFile(handle, destinationImage, imageFormat);
                    // The window's position and size are read back from ScreenCapture after the
                    // file is written.
                    top = Convert.ToString(ScreenCapture.GetTopValue());
                    left = Convert.ToString(ScreenCapture.GetleftValue());
                    width = Convert.ToString(ScreenCapture.GetWidthValue());
                    height = Convert.ToString(ScreenCapture.GetHeightValue());

                }
                else if (captureType == CaptureType.Desktop)
                {
                    int desktopNumber = binder.RDesktop;
                    // The log shows the desktop index plus one, so an RDesktop of 0 is logged as
                    // desktop 1.
                    Log(R.ActivityDesktop, desktopNumber + 1, destinationImage);

                    ScreenCaptureClient.CaptureSpecificDesktop(destinationImage, imageFormat, desktopNumber);
                    top = Capture.ScreenCaptureClient.Top.ToString();
                    left = Capture.ScreenCaptureClient.Left.ToString();
                    width = Capture.ScreenCaptureClient.Width.ToString();
                    height = Capture.ScreenCaptureClient.Height.ToString();
                }
                if (captureType == CaptureType.Region)
                {
                    int capturetop = binder.RTop;
                    int captureleft = binder.RLeft;
                    int capturewidth = binder.RWidth;
                    int captureheight = binder.RHight;

                    Log(R.ActivitySpecifiedRegion, destinationImage);

                    // Rectangle takes x, y, width, height, so left comes first: RLeft 100, RTop
                    // 50, RWidth 200, RHight 80 covers 100,50 to 300,130.
                    Rectangle r = new Rectangle(captureleft, capturetop, capturewidth, captureheight);
                    ScreenCaptureClient.CaptureSpecificSize(destinationImage, imageFormat, r);
                    // The bounds reported for a region are the binder's inputs as given, not
                    // values measured from the capture.
                    top = capturetop.ToString();
                    left = captureleft.ToString();
                    width = capturewidth.ToString();
                    height = captureheight.ToString();
                }

            }
            catch (Exception ex)
            {
                // Any capture exception is wrapped with its message and passed to Muffle, and the
                // code after this catch still follows.
                this.Muffle(() => { throw new ActivityException(ImageErrors.imageFailedError, R.ImageFailed_f, ex.Message); });
            }

            Progress = 80;

            // The row follows the column order declared above: path, format, then top, left,
            // width, height.
            if (!string.IsNullOrEmpty(dataSet)) dsOutput.Rows.Add(dsOutput.CreateRow(destinationImage, imageFormat, top, left, width, height));
            if (!string.IsNullOrEmpty(dataSet)) CreateDataset(dataSet, dsOutput);

            Progress = 95;
        }
    }
}

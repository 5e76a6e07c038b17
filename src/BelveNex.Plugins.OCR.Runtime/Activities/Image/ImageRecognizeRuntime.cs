/*
 * Searches a haystack image for each needle image and records, for every needle, both images'
 * sizes, whether a match was found and where. The needle path is resolved by GetInputSourcePath
 * and expanded by GetFileList into a list of files. For each file the haystack and needle are
 * loaded and oriented, then ImageClient.SearchBitmap runs with an accuracy derived from the
 * tolerance. Each result appends a row and rewrites the output dataset. Abort and
 * BelveNexException are rethrown, and other errors are wrapped and passed to Muffle.
 */
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Utilities.v11;
using System;
using System.Collections.Generic;
using System.Drawing;
using BelveNex.Resources.Plugins.OCR;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    /// <summary>
    /// The attribute binds this runtime to ImageRecognizeActivity.
    /// </summary>
    [ActivityRuntime(Executes = typeof(ImageRecognizeActivity))]
    public class ImageRecognizeRuntime : ImageRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            ImageRecognizeBinder binder = (ImageRecognizeBinder)args.Binder;

            DataSet dsOutput;
            string outDataset = binder.RDataset;
            // Unlike the capture activity, this dataset is always built, and it gets one row for
            // each needle that is compared.
            dsOutput = new DataSet(new string[]{
                     "Haystack"
                    ,"HaystackWidth"
                    ,"HaystackHeight"
                    ,"Needle"
                    ,"NeedleWidth"
                    ,"NeedleHeight"
                    ,"IsFound"
                    ,"X"
                    ,"Y"
                 });

            // These are reset at the top of each pass, so a match from one needle never carries
            // into the next needle's row.
            string isFound = "False";
            string outputX = string.Empty;
            string outputY = string.Empty;
            int fileCount = 0;

            string needleImage = binder.RNeedleImage;

            needleImage = GetInputSourcePath(needleImage);

            List<string> listOfFiles = GetFileList(needleImage, binder);

            // The count is kept for the empty-list check after the loop.
            fileCount = listOfFiles.Count;

            Progress = 30;

            try
            {
                foreach (var file in listOfFiles)
                {
                    // Abort is checked before each needle, and AmAbortException passes through the
                    // outer catch unchanged.
                    if (IsTaskAborting) throw new AmAbortException();
                    isFound = "False"; outputX = string.Empty; outputY = string.Empty;

                    Progress = 45;

                    //Source file construct
                    FileConstruct fileConstruct = new FileConstruct();
                    fileConstruct.Result = (int)ResultCodes.Success;
                    fileConstruct.IsDirectory = false;
                    fileConstruct.Source = file;

                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        Bitmap bitmapImageEntire = null;
                        Bitmap bitmapImageSubset = null;
                        try
                        {
                            // The haystack is reloaded from disk for each needle and disposed in
                            // finally, so each pass works on a fresh bitmap.
                            bitmapImageEntire = (Bitmap)Bitmap.FromFile(binder.RHaystackImage);
                            ImageManager.OrientImage(bitmapImageEntire);

                            Progress = 55;

                            if (bitmapImageEntire != null)
                            {
                                int tolerancevalue = 0;
                                string fileName = fileConstruct.Source;
                                bitmapImageSubset = (Bitmap)Bitmap.FromFile(fileName);
                                ImageManager.OrientImage(bitmapImageSubset);
                                if (bitmapImageSubset == null) this.Muffle(() => { throw new ActivityException(ImageErrors.needleImageFilenotExistError, R.ImangeFilenotExist_f); });
                                // A needle wider or taller than the haystack is reported through
                                // Muffle and skipped, with no row added, and finally still runs on
                                // continue.
                                if (bitmapImageSubset.Width > bitmapImageEntire.Width || bitmapImageSubset.Height > bitmapImageEntire.Height)
                                {
                                    bitmapImageSubset.Dispose();
                                    this.Muffle(() => { throw new ActivityException(ImageErrors.needleImageFilenotExistError, R.NeedleimageSizeMore_f); });
                                    continue;
                                }
                                Log(R.ActivityImageRecognizeImage, fileName, binder.RHaystackImage);
                                Rectangle rect1 = Rectangle.Empty;
                                tolerancevalue = binder.RToleranceValue;
                                // Integer division comes first, then the result is scaled to a
                                // fraction: a tolerance of 50 gives 10 and an accuracy of 0.1, and
                                // 12 gives 2 and 0.02.
                                tolerancevalue = tolerancevalue / 5;
                                Double accuracy = Convert.ToDouble(tolerancevalue) / 100;
                                rect1 = ImageClient.ImageClient.SearchBitmap(bitmapImageSubset, bitmapImageEntire, accuracy);
                                // A zero-sized rectangle means no match, and the row is still
                                // added with IsFound "False" and empty X and Y.
                                if (rect1.Width != 0 && rect1.Height != 0)
                                {
                                    isFound = "True";
                                    // Center mode shifts the match by half the needle size: X 100
                                    // with a needle width of 40 reports 120. Otherwise the
                                    // top-left corner is reported.
                                    if (binder.SearchBitmapPosition == SearchBitmapPosition.Center)
                                    {
                                        int outputx = rect1.X + (bitmapImageSubset.Width / 2);
                                        int outputy = rect1.Y + (bitmapImageSubset.Height / 2);
                                        outputX = outputx.ToString();
                                        outputY = outputy.ToString();
                                    }
                                    else
                                    {
                                        outputX = rect1.X.ToString();
                                        outputY = rect1.Y.ToString();
                                    }
                                }
                                dsOutput.Rows.Add(dsOutput.CreateRow(binder.RHaystackImage
                                    , bitmapImageEntire.Width.ToString()
                                    , bitmapImageEntire.Height.ToString()
                                    , fileName
                                    , bitmapImageSubset.Width.ToString()
                                    , bitmapImageSubset.Height.ToString()
                                    , isFound
                                    , outputX
                                    , outputY));
                                // The whole dataset is written after each row, so rows from
                                // needles already handled remain even if a later one fails.
                                CreateDataset(outDataset, dsOutput);
                                bitmapImageSubset.Dispose();
                            }
                            else this.Muffle(() => { throw new ActivityException(ImageErrors.needleImageFilenotExistError, R.ImangeFilenotExist_f); });
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            this.Muffle(() => { throw new ActivityException(ImageErrors.needleImageFilenotExistError, e.Message); });
                        }
                        catch (BelveNexException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Bitmap.FromFile throws OutOfMemoryException for files GDI+ cannot
                            // decode. The message names the haystack if it failed to load, and the
                            // needle otherwise.
                            if (ex is OutOfMemoryException)
                            {
                                this.Muffle(() => { throw new ActivityException(ImageErrors.S_IR_SourceImageInvalidFormatError, R.ImageNotValid_f, bitmapImageEntire == null ? binder.RHaystackImage : fileConstruct.Source); });
                            }
                            else
                            {
                                this.Muffle(() => { throw new ActivityException(ImageErrors.imageFailedError, R.ImageFailed_f, ex.Message); });
                            }
                        }
                        finally
                        {
                            // Both bitmaps are disposed here on every exit from the pass,
                            // including continue and exceptions.
                            if (bitmapImageEntire != null) bitmapImageEntire.Dispose();
                            if (bitmapImageSubset != null) bitmapImageSubset.Dispose();
                        }

                    }
                }

                // An empty file list is reported only after the loop, because the loop then does
                // nothing.
                if (fileCount == 0)
                {
                    this.Muffle(() => { throw new ActivityException(ImageErrors.needleImageFilenotExistError, R.NoFilefound_f); });
                }
                Progress = 90;
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (BelveNexException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other exception that escapes the loop is wrapped as a file-system error with
                // its message.
                this.Muffle(() => { throw new ActivityException(ImageErrors.S_IR_SourceImageSystemFileError, R.ErrorFileSystemFailed_f, e.Message); });
            }
            Progress = 95;
        }
    }
}

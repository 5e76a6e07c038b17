/*
 * Applies an overlay, either a second image or a line of text, to each image found under a source
 * path and saves the result to a matching destination path. ExecuteStep resolves the input and
 * output paths, lists the files, and builds a FileConstruct for each one. CheckFileOptions then
 * decides whether the file is processed. Per-file failures go through MuffleFile and are recorded
 * in the file's row of the optional dataset. Aborts and BelveNexExceptions are rethrown unchanged,
 * while any other exception escaping the loop is wrapped as a file-system failure.
 */
namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using BelveNex.Plugins.Runtime;
    using BelveNex.Plugins.OCR.Activities.Image;
    using BelveNex.Plugins.OCR.Binders.Image;
    using Resources.Plugins.OCR;
    using BelveNex.Plugins.Types;
    using BelveNex.Plugins.OCR.ImageClient;
    using BelveNex.Plugins.OCR.Actions;
    using BelveNex.Utilities.v11;

    /// <summary>
    /// Bound to InsertActivity through the ActivityRuntime attribute, so its binder is always
    /// expected to be an InsertBinder.
    /// </summary>
    [ActivityRuntime(Executes = typeof(BelveNex.Plugins.OCR.Activities.Image.InsertActivity))]
    public class InsertRuntime : ImageRuntime
    {
        /// <summary>
        /// The cast below throws InvalidCastException if the binder is not an InsertBinder; this
        /// happens before the try block, so it is not wrapped as ErrorSystemFail.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            InsertBinder binder = (InsertBinder)args.Binder;
            string datasetName = binder.Dataset;

            // The dataset is only built when a dataset name is given; every later use of it is
            // guarded by the same name check, so the null case is never dereferenced.
            DataSet dataset = !string.IsNullOrEmpty(datasetName) ? new DataSet(new string[] { "Source", "Destination", "Result", "Message" }) : null;

            // Count number of valid files
            int fileCount = 0;

            string inputPath = binder.RSourceImage;
            string outputPath = binder.RDestinationImage;

            // Both paths are rewritten by the base runtime before listing, and
            // GenerateOutputFileName later works from these resolved values rather than the raw
            // binder strings.
            inputPath = this.GetInputSourcePath(inputPath);
            outputPath = this.GetOutputDestinationPath(outputPath);

            // fileCount is taken from this list, so a zero count only triggers the "no file found"
            // error after the loop and dataset step have run.
            List<string> fileList = this.GetFileList(inputPath, binder);
            fileCount = fileList.Count;

            this.Progress = 30;

            try
            {
                foreach (string file in fileList)
                {
                    // Abort is checked once per file before any work starts, so an abort lets the
                    // current file finish and stops at the next one.
                    if (this.IsTaskAborting)
                        throw new AmAbortException();

                    this.Progress = 40;

                    // Act on file contract
                    FileConstruct fileConstruct = new FileConstruct
                    {
                        Result = (int)FileErrors.Success,
                        IsDirectory = false,
                        Source = file,
                        Destination = GenerateOutputFileName(inputPath, file, outputPath, binder.PreserveFolderStructure)
                    };

                    // CheckFileOptions may change fileConstruct.Result; any value other than
                    // Success skips image work and the archive step, but the file still gets a
                    // dataset row.
                    CheckFileOptions(binder, fileConstruct);

                    if (fileConstruct.Result == (int)FileErrors.Success)
                    {
                        Bitmap sourceImg = null;

                        try
                        {
                            // Image.FromFile keeps the source file locked until the bitmap is
                            // disposed, which the finally block handles; a file GDI+ cannot decode
                            // raises OutOfMemoryException, mapped to ImageNotValid below.
                            sourceImg = (Bitmap)Image.FromFile(fileConstruct.Source);
                            // Orientation is applied before any size comparison, so width and
                            // height reflect the rotated image.
                            ImageManager.OrientImage(sourceImg);
                            this.Progress = 55;
                            if (sourceImg != null)
                            {
                                if (binder.InsertType == InsertType.Image)
                                {
                                    string overlayImage = binder.ROverlayImage;

                                    // The overlay is reloaded from ROverlayImage for every source
                                    // file and disposed in the inner finally, so no bitmap is
                                    // shared across iterations.
                                    Bitmap overlayImg = (Bitmap)Image.FromFile(overlayImage);
                                    ImageManager.OrientImage(overlayImg);

                                    int width = overlayImg.Width;
                                    int height = overlayImg.Height;

                                    this.Log(R.ActivitingOverlayImage, overlayImage, fileConstruct.Source);

                                    // The overlay must fit inside the source on both axes; for
                                    // example a 200x100 overlay on a 150x300 source fails because
                                    // 200 > 150.
                                    if (width > sourceImg.Width || height > sourceImg.Height)
                                    {
                                        overlayImg.Dispose();

                                        this.MuffleFile(fileConstruct, () =>
                                            throw new ActivityException(ImageErrors.OverlayImageGreater, R.OverlayimageGreater,
                                                                        overlayImage, fileConstruct.Source));
                                    }

                                    // The construct carries file paths and sizes, not bitmaps;
                                    // ImageClient.CreateOverlayImages works from these values.
                                    OverlayImageConstruct overlayImageConstructImage = new OverlayImageConstruct();
                                    overlayImageConstructImage.SourceImage = fileConstruct.Source;
                                    overlayImageConstructImage.OverlayImage = binder.ROverlayImage;
                                    overlayImageConstructImage.Width = width;
                                    overlayImageConstructImage.Height = height;
                                    overlayImageConstructImage.OverlayImagePosition = binder.OverlayImagePosition;
                                    // FreeSpace uses absolute RLeft/RTop coordinates; every other
                                    // position uses RLeftPad/RTopPad as padding from the anchor
                                    // that the position names.
                                    if (binder.OverlayImagePosition == OverlayImagePosition.FreeSpace)
                                    {
                                        overlayImageConstructImage.X = binder.RLeft;
                                        overlayImageConstructImage.Y = binder.RTop;
                                    }
                                    else
                                    {
                                        overlayImageConstructImage.PadY = binder.RTopPad;
                                        overlayImageConstructImage.PadX = binder.RLeftPad;
                                    }

                                    try
                                    {
                                        // The render-and-save lambda runs through ThreadExecution
                                        // with this runtime passed in, and exceptions from it are
                                        // caught by the handlers below.
                                        ThreadExecution.Execute(new ThreadExecution.Function(() =>
                                        {
                                            using (var img = ImageClient.CreateOverlayImages(overlayImageConstructImage))
                                            {
                                                // The output format is chosen from the destination
                                                // path, so the saved encoding follows the
                                                // destination name rather than the source format.
                                                var imf = ImageClient.GetImageFormat(fileConstruct.Destination);

                                                img.Save(fileConstruct.Destination, imf);
                                                img.Dispose();
                                            }
                                        }), this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        // Aborts are rethrown first so they are not reported as
                                        // ImageFailed by the general handler.
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any other rendering or save failure becomes ImageFailed
                                        // carrying the original message, routed through MuffleFile
                                        // like the other per-file errors.
                                        this.MuffleFile(fileConstruct, () =>
                                            throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message));
                                    }
                                    finally
                                    {
                                        overlayImg.Dispose();
                                    }
                                }

                                // This is a separate if rather than an else; if InsertType is
                                // neither Image nor String, nothing is written for the file.
                                if (binder.InsertType == InsertType.String)
                                {
                                    // For text, the construct carries font name, color, size and
                                    // style; CreateOverlayString does the drawing.
                                    OverlayImageConstruct overlayImageConstruct = new OverlayImageConstruct();
                                    overlayImageConstruct.SourceImage = fileConstruct.Source;
                                    overlayImageConstruct.OverlayString = binder.ROverlayString;
                                    overlayImageConstruct.Font = binder.RFont;
                                    overlayImageConstruct.Color = binder.RColor;
                                    overlayImageConstruct.Size = binder.RSize;
                                    overlayImageConstruct.OverlayImagePosition = binder.OverlayImagePosition;
                                    overlayImageConstruct.MyFontStyle = binder.MyFontStyle;

                                    this.Log(R.ActivitingOverlayString, overlayImageConstruct.OverlayString, fileConstruct.Source);

                                    // Same positioning rule as the image branch: absolute X/Y only
                                    // for FreeSpace, padding otherwise.
                                    if (binder.OverlayImagePosition == OverlayImagePosition.FreeSpace)
                                    {
                                        overlayImageConstruct.X = binder.RLeft;
                                        overlayImageConstruct.Y = binder.RTop;
                                    }
                                    else
                                    {
                                        overlayImageConstruct.PadY = binder.RTopPad;
                                        overlayImageConstruct.PadX = binder.RLeftPad;
                                    }

                                    try
                                    {
                                        ThreadExecution.Execute(new ThreadExecution.Function(() =>
                                        {
                                            using (var img = ImageClient.CreateOverlayString(overlayImageConstruct))
                                            {
                                                var imf = ImageClient.GetImageFormat(fileConstruct.Destination);

                                                img.Save(fileConstruct.Destination, imf);
                                                img.Dispose();
                                            }
                                        }), this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        this.MuffleFile(fileConstruct, () =>
                                            throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message));
                                    }
                                }
                            }
                            else
                            {
                                this.MuffleFile(fileConstruct, () =>
                                    throw new ActivityException(ImageErrors.ImageFileNotExist, R.ImangeFilenotExist_f));
                            }
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Access denials while loading or saving are reported as
                            // ImageFileNotExist with the system message.
                            this.MuffleFile(fileConstruct, () =>
                                throw new ActivityException(ImageErrors.ImageFileNotExist, e.Message));
                        }
                        catch (AmAbortException)
                        {
                            throw;
                        }
                        catch (BelveNexException)
                        {
                            // Application exceptions, including those raised inside MuffleFile,
                            // skip the generic handler below so they are not rewrapped as
                            // ImageFailed.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // GDI+ signals an unreadable or unsupported image with
                            // OutOfMemoryException, so that case gets the ImageNotValid code
                            // naming the source file.
                            if (ex is OutOfMemoryException)
                            {
                                this.MuffleFile(fileConstruct, () =>
                                    throw new ActivityException(ImageErrors.ImageNotValid, R.ImageNotValid_f, fileConstruct.Source));
                            }
                            else
                            {
                                this.MuffleFile(fileConstruct, () =>
                                    throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message));
                            }
                        }
                        finally
                        {
                            // Disposing here releases the lock on the source file on every path,
                            // including the rethrown exceptions.
                            sourceImg?.Dispose();
                        }

                        // if specified, reset archive flag on file
                        if (File.Exists(fileConstruct.Destination) && binder.ResetArchiveFlag)
                        {
                            // This only runs when the destination exists and ResetArchiveFlag is
                            // set, so a failed file with no output is left alone.
                            this.ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                        }
                    }

                    // Even if the file had an error we will populate the dataset
                    if (!string.IsNullOrEmpty(datasetName))
                    {
                        // The row layout matches the four dataset columns; fileConstruct.Error
                        // goes into the Message column, and rows are added for skipped and failed
                        // files as well.
                        dataset.Rows.Add(
                            dataset.CreateRow(new object[]
                            {
                                fileConstruct.Source,
                                fileConstruct.Destination,
                                fileConstruct.Result,
                                fileConstruct.Error
                            })
                        );
                    }
                }

                this.Progress = 90;

                // Update dataset with file results if specified
                if (!string.IsNullOrEmpty(datasetName))
                {
                    // The dataset is published once, after all files are processed, so it is not
                    // created if an exception leaves the loop early.
                    this.CreateDataset(datasetName, dataset);
                }

                // No file found
                if (fileCount == 0)
                {
                    // Because this check follows CreateDataset, an empty input still publishes an
                    // empty dataset before the "no file found" error is raised through Muffle.
                    this.Muffle(() =>
                        throw new ActivityException(ImageErrors.ImageFileNotExist, R.NoFilefound_f));
                }
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (BelveNexException)
            {
                // Caught application throw, rethrow up the stack
                throw;
            }
            catch (Exception ex)
            {
                // Only exceptions that are neither aborts nor application exceptions reach here,
                // and they are wrapped as ErrorSystemFail with their message.
                throw new ActivityException(ImageErrors.ErrorSystemFail, R.ErrorFileSystemFailed_f, ex.Message);
            }

            this.Progress = 95;
        }
    }
}

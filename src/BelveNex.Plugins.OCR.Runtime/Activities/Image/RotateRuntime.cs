/*
 * Rotates each matched image file by one of five modes chosen by the binder's RotateType and saves
 * the result under a destination path derived from the source. ExecuteStep resolves paths and
 * lists files. For each file it checks options, loads and orients the bitmap, and runs the chosen
 * ImageClient rotation inside ThreadExecution.Execute, then optionally toggles the archive
 * attribute and adds a dataset row. The five modes are a fixed 90, 180 or 270 degree turn, a
 * custom angle, and deskew. Errors on one file are recorded through MuffleFile, while
 * AmAbortException and BelveNexException end the step.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Resources.Plugins.OCR;
using BelveNex.Plugins.OCR.ImageClient;
using BelveNex.Utilities.v11;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    [ActivityRuntime(Executes = typeof(RotateActivity))]
    public class RotateRuntime : ImageRuntime
    {
        /// <summary>
        ///     Fires each time this step is executed.
        /// </summary>
        #region ExecuteStep(ExecuteArgs args)

        protected override void ExecuteStep(ExecuteArgs args)
        {
            RotateBinder binder = (RotateBinder)args.Binder;
            string dataset = binder.Dataset;
            DataSet result = null;
            // Result is created only when a dataset is named, and every later use is guarded by
            // the same test. Its columns match the CreateRow order below, with Error filling the
            // Message column.
            if (!string.IsNullOrEmpty(dataset))
                result = new DataSet("Source", "Destination", "Result", "Message");
            int fileCount = 0;
            string sourceImage = binder.RSourceImage;
            string destinationImage = binder.RDestinationImage;
            sourceImage = GetInputSourcePath(sourceImage);
            destinationImage = GetOutputDestinationPath(destinationImage);
            // Files are listed from the resolved source path, and an empty list is passed to
            // Muffle before any image is opened.
            List<string> files = GetFileList(sourceImage, binder);
            fileCount = files.Count;
            if (fileCount == 0)
                Muffle(() => { throw new ActivityException(ImageErrors.ImageFileNotFount, R.NoFilefound_f); });
            // Progress moves through fixed markers, not values scaled by file count: 30 before the
            // loop, 40, 45 and 85 for each file, and 90 and 95 at the end.
            Progress = 30;
            try
            {
                foreach (string file in files)
                {
                    // Abort is tested once per file, before that file's options are checked.
                    if (IsTaskAborting)
                        throw new AmAbortException();
                    Progress = 40;
                    FileConstruct fileConstruct = new FileConstruct();
                    // Every file starts as Success. Only files that CheckFileOptions leaves at
                    // Success are rotated, though all files get a dataset row.
                    fileConstruct.Result = (int)ResultCodes.Success;
                    fileConstruct.IsDirectory = false;
                    fileConstruct.Source = file;
                    // PreserveFolderStructure decides how the file's place under the source root
                    // carries over to the destination name.
                    fileConstruct.Destination = GenerateOutputFileName(sourceImage, file, destinationImage, binder.PreserveFolderStructure);
                    CheckFileOptions(binder, fileConstruct);
                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        //Try catch Start for the rotate operation
                        Bitmap srcImag = null;
                        try
                        {
                            //Read the image

                            srcImag = (Bitmap)System.Drawing.Image.FromFile(fileConstruct.Source);

                            Progress = 45;

                            //check and resolve image orientation issues
                            ImageManager.OrientImage(srcImag);

                            if (srcImag != null)
                            {
                                // The five checks are separate if statements, but each compares
                                // RotateType with a different member, so at most one runs. A value
                                // matching none writes no output and the file keeps its Success
                                // result.
                                if (binder.RotateType == RotateType.Ninety)
                                {
                                    Log(R.ActivingRotatingImageFilesNinty, fileConstruct.Source, fileConstruct.Destination);
                                    // The three fixed turns have no local try. Their failures fall
                                    // to the per-file catches below and are recorded as
                                    // ImageMthodError, or as ImageNotValid for
                                    // OutOfMemoryException, not as InvalidImage.
                                    ThreadExecution.Execute(delegate
                                    {
                                        Bitmap eImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.RotateImageNinty(srcImag);
                                        eImage.Save(fileConstruct.Destination);
                                        eImage.Dispose();
                                    }, this);

                                }
                                if (binder.RotateType == RotateType.OneEighAdd)
                                {
                                    Log(R.ActivingRotatingImageFilesOneEighty, fileConstruct.Source, fileConstruct.Destination);
                                    ThreadExecution.Execute(delegate
                                    {
                                        Bitmap eImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.RotateImageOneEighty(srcImag);
                                        eImage.Save(fileConstruct.Destination);
                                        eImage.Dispose();
                                    }, this);
                                }
                                if (binder.RotateType == RotateType.TwoSeveAdd)
                                {
                                    Log(R.ActivingRotatingImageFilesTwoSeventy, fileConstruct.Source, fileConstruct.Destination);
                                    ThreadExecution.Execute(delegate
                                    {
                                        Bitmap eImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.RotateImageTwoSeventy(srcImag);
                                        eImage.Save(fileConstruct.Destination);
                                        eImage.Dispose();
                                    }, this);
                                }
                                if (binder.RotateType == RotateType.Dynamic)
                                {
                                    // The custom angle is read once per file and passed unchanged
                                    // to RotateImg.
                                    int degree = binder.RCustomDegree;
                                    Log(R.ActivingRotatingImageFilesCustom, fileConstruct.Source, degree, fileConstruct.Destination);
                                    // This local try records any failure except abort as
                                    // InvalidImage on this file, and then processing moves on.
                                    try
                                    {
                                        ThreadExecution.Execute(delegate
                                        {
                                            Bitmap eImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.RotateImg(srcImag, degree);
                                            eImage.Save(fileConstruct.Destination);
                                            eImage.Dispose();
                                        }, this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.InvalidImage, R.ImageErros, ex.Message); });
                                    }

                                }
                                if (binder.RotateType == RotateType.DeSkew)
                                {
                                    Log(R.ActivingRotatingImageFilesDeskew, fileConstruct.Source, fileConstruct.Destination);
                                    try
                                    {
                                        // Deskew measures the skew of srcImag before, and outside,
                                        // ThreadExecution.Execute. The image is then rotated by
                                        // the negated angle to cancel it: a measured 2.5 becomes a
                                        // rotation of -2.5.
                                        Deskew d = new Deskew(srcImag);
                                        float dewskewAngle = (float)d.GetSkewAngle();
                                        ThreadExecution.Execute(delegate
                                        {
                                            Bitmap eImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.RotateImgDeskew(srcImag, -dewskewAngle);
                                            eImage.Save(fileConstruct.Destination);
                                            eImage.Dispose();
                                        }, this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Failures while measuring or rotating are recorded here
                                        // as InvalidImage, so they do not reach the generic
                                        // per-file handler.
                                        MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.InvalidImage, R.ImageErros, ex.Message); });
                                    }
                                }


                            }
                            else
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFileNotFount, R.ImangeFilenotExist_f); });
                            }
                            srcImag.Dispose();
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Access denied on the source or destination is recorded on this file
                            // under the ImageFileNotFount code, using the system message.
                            MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFileNotFount, e.Message); });
                        }
                        catch (AmAbortException)
                        {
                            throw;
                        }
                        catch (BelveNexException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Image.FromFile reports an image that GDI+ cannot decode as
                            // OutOfMemoryException. That case names the source file, and any other
                            // exception passes on its own message.
                            if (ex is OutOfMemoryException)
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageNotValid, R.ImageNotValid_f, fileConstruct.Source); });
                            }
                            else
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageMthodError, R.ImageFailed_f, ex.Message); });
                            }
                        }
                        finally
                        {
                            // The finally block releases the source bitmap on exception paths that
                            // skipped the Dispose above; Image.Dispose may be called more than
                            // once.
                            srcImag?.Dispose();
                        }
                        //Try catch End for the rotate operation

                        if (File.Exists(fileConstruct.Destination))
                        {
                            if (binder.ResetArchiveFlag)
                            {
                                ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                            }
                        }

                    }
                    if (!string.IsNullOrEmpty(dataset))
                    {
                        // One row per file, with the Result code and any Error recorded by
                        // CheckFileOptions or MuffleFile.
                        result.Rows.Add(result.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error));
                    }
                    Progress = 85;
                }
                Progress = 90;
                if (!string.IsNullOrEmpty(dataset))
                {
                    // The dataset is published only after every file is handled, so an abort or
                    // rethrown exception mid-loop leaves it unpublished.
                    CreateDataset(dataset, result);
                }
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (BelveNexException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped as FileSystemFailed with the original message,
                // while aborts and BelveNexException reach the caller as thrown.
                throw new ActivityException(ImageErrors.FileSystemFailed, R.ErrorFileSystemFailed_f, ex.Message);
            }
            Progress = 95;
        }

        #endregion
    }
}

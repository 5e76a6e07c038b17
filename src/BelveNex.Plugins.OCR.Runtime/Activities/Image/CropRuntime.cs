/*
 * Crops each image file matched by the step's source setting to one fixed rectangle and saves the
 * result under a destination path derived from the source. ExecuteStep resolves both paths and
 * builds the file list. For each file it runs CheckFileOptions, loads and orients the bitmap, and
 * crops it through ImageClient.Crop inside ThreadExecution.Execute. Errors on one file are
 * recorded on that file's FileConstruct through MuffleFile, while AmAbortException and
 * BelveNexException leave the step unchanged. When the binder names a dataset, one row per file is
 * collected and published after the loop.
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
using BelveNex.Utilities.v11;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    [ActivityRuntime(Executes = typeof(CropActivity))]
    public class CropRuntime : ImageRuntime
    {
        /// <summary>
        ///     Fires each time this step is executed.
        /// </summary>
        #region ExecuteStep(ExecuteArgs args)

        protected override void ExecuteStep(ExecuteArgs args)
        {
            CropBinder binder = (CropBinder)args.Binder;
            string dataset = binder.Dataset;
            // Result stays null unless a dataset is named, and every later use repeats the same
            // IsNullOrEmpty test. The four column names line up with the CreateRow arguments
            // below: Source, Destination, Result and then Error.
            DataSet result = null;
            if (!string.IsNullOrEmpty(dataset))
                result = new DataSet("Source", "Destination", "Result", "Message");
            int fileCount = 0;
            string sourceImage = binder.RSourceImage;
            string destinationImage = binder.RDestinationImage;
            sourceImage = GetInputSourcePath(sourceImage);
            destinationImage = GetOutputDestinationPath(destinationImage);
            // The list is built from the resolved source path, so GetInputSourcePath must run
            // first. An empty list is handed to Muffle before any image is opened.
            List<string> files = GetFileList(sourceImage, binder);
            fileCount = files.Count;
            if (fileCount == 0)
                Muffle(() => { throw new ActivityException(ImageErrors.ImageFileNotFount, R.NoFilefound_f); });
            // Progress uses fixed markers, not values scaled by file count: 30 here, then 45, 55
            // and 85 for each file, then 90 and 95 at the end.
            Progress = 30;
            try
            {
                foreach (string file in files)
                {
                    // Abort is checked once per file, before any work on that file starts.
                    if (IsTaskAborting)
                        throw new AmAbortException();
                    Progress = 45;
                    FileConstruct fileConstruct = new FileConstruct();
                    // Each file starts as Success, and CheckFileOptions may change Result. Only
                    // files still marked Success are loaded and cropped, but skipped files still
                    // get a dataset row.
                    fileConstruct.Result = (int)ResultCodes.Success;
                    fileConstruct.IsDirectory = false;
                    fileConstruct.Source = file;
                    fileConstruct.Destination = GenerateOutputFileName(sourceImage, file, destinationImage, binder.PreserveFolderStructure);
                    CheckFileOptions(binder, fileConstruct);
                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        //Try catch Start for the crop operation
                        Bitmap srcImag = null;
                        try
                        {
                            //Read the image
                            srcImag = (Bitmap)System.Drawing.Image.FromFile(fileConstruct.Source);

                            Progress = 55;

                            //check and resolve image orientation issues
                            ImageManager.OrientImage(srcImag);

                            if (srcImag != null)
                            {

                                //Read the XYWH
                                int top = binder.RTop;
                                int left = binder.RLeft;
                                int width = binder.RWidth;
                                int height = binder.RHight;
                                Log(R.ActivingCroppingImageFiles, fileConstruct.Source, left, top, width, height, fileConstruct.Destination);
                                //Crop Image
                                try
                                {
                                    // The delegate captures srcImag and fileConstruct, then saves
                                    // and disposes the cropped bitmap itself. srcImag is disposed
                                    // by this method once Execute returns.
                                    ThreadExecution.Execute(delegate
                                    {
                                        Bitmap cImage = BelveNex.Plugins.OCR.ImageClient.ImageClient.Crop(srcImag, left, top, width, height);
                                        cImage.Save(fileConstruct.Destination);
                                        cImage.Dispose();
                                    }, this);
                                }
                                catch (AmAbortException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Any other crop or save failure first removes the destination
                                    // file. File.Delete does not throw when that file is absent.
                                    // The error is then recorded on this file as InvalidImage.
                                    File.Delete(fileConstruct.Destination);
                                    MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.InvalidImage, R.ImageErros, ex.Message); });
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
                            // Image.FromFile reports a file that GDI+ cannot decode as
                            // OutOfMemoryException. That case is recorded as an invalid image
                            // naming the source file, and any other exception passes on its own
                            // message.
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
                            // The finally block covers paths where an exception skipped the
                            // Dispose call above; Image.Dispose may be called more than once.
                            srcImag?.Dispose();
                        }
                        //Try catch End for the crop operation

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
                        result.Rows.Add(result.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error));
                    }
                    Progress = 85;
                }
                Progress = 90;
                if (!string.IsNullOrEmpty(dataset))
                {
                    // The dataset is published only after the whole loop finishes, so an abort or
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
                // Any other exception ends the whole step as FileSystemFailed carrying the
                // original message.
                throw new ActivityException(ImageErrors.FileSystemFailed, R.ErrorFileSystemFailed_f, ex.Message);
            }
            Progress = 95;
        }

        #endregion
    }
}

/*
 * Flips every image file matched by the binder's source pattern, either horizontally or
 * vertically, and saves each result at a destination path built from the destination pattern.
 * Paths are resolved first, then the file list is built with the binder's filters, and each file
 * is processed in turn. CheckFileOptions can mark a file as failed before the image is opened, and
 * any later error is recorded on the same FileConstruct through MuffleFile. Each file's outcome
 * goes into an optional dataset, which is published only after the loop ends.
 */
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Resources.Plugins.OCR;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;


namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    [ActivityRuntime(Executes = typeof(FlipActivity))]
    public class FlipRuntime : ImageRuntime
    {
        /// <summary>
        /// Runs the whole flip job for one activity execution and reports progress at fixed points
        /// (30 after listing, then 45, 55 and 85 per file, 90 after the loop, 95 at the end).
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            FlipBinder binder = (FlipBinder)args.Binder;

            //Output to dataset
            string dataset = binder.Dataset;
            // ds stays null when no dataset name is given, and every later use of ds repeats the
            // same empty-name check.
            DataSet ds = null;
            if (!string.IsNullOrEmpty(dataset))
                ds = new DataSet("Source", "Destination", "Result", "Message");

            int countFile = 0;
            //Resolve source and destination path
            string inputSourcePath = binder.RSourceImage;
            string outputDestinationPath = binder.RDestinationImage;

            // Both paths must be resolved before GetFileList and GenerateOutputFileName use them:
            // the input side throws if its folder is missing, and the output side creates its
            // folder and may append a "*" file pattern.
            inputSourcePath = GetInputSourcePath(inputSourcePath);
            outputDestinationPath = GetOutputDestinationPath(outputDestinationPath);

            List<string> fileList = GetFileList(inputSourcePath, binder);

            // The count is kept so that an empty match can be reported after the loop, once the
            // dataset has already been written.
            countFile = fileList.Count;
            Progress = 30;
            try
            {
                //Loop items
                foreach (string file in fileList)
                {
                    // Abort is checked once per file, so a file that is already being flipped runs
                    // to completion before the job stops.
                    if (IsTaskAborting)
                        throw new AmAbortException();

                    Progress = 45;
                    //Initialize construct
                    FileConstruct fileConstruct = new FileConstruct();
                    // Every file starts as Success; CheckFileOptions or MuffleFile replace this
                    // with an error code, and the Success check below then skips the image work.
                    fileConstruct.Result = (int)ResultCodes.Success;
                    fileConstruct.IsDirectory = false;
                    fileConstruct.Source = file;
                    // The destination is computed per file because it can depend on the source
                    // file's name and, with PreserveFolderStructure, on its subfolder.
                    fileConstruct.Destination = GenerateOutputFileName(inputSourcePath, file, outputDestinationPath, binder.PreserveFolderStructure);
                    Log(R.ActivingFilipingImageFiles, fileConstruct.Source, fileConstruct.Destination);

                    //Check File Options
                    CheckFileOptions(binder, fileConstruct);

                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        Bitmap srcImag = null;
                        try
                        {
                            // System.Drawing throws OutOfMemoryException when a file is not a
                            // readable image, which is why that exception is handled separately
                            // below.
                            srcImag = (Bitmap)System.Drawing.Image.FromFile(fileConstruct.Source);

                            // Orientation is adjusted in place on the loaded bitmap, so the flip
                            // is applied to the adjusted image.
                            BelveNex.Utilities.v11.ImageManager.OrientImage(srcImag);
                            Progress = 55;

                            if (srcImag != null)
                            {
                                //Flip image horizontal
                                if (binder.FlipType == FlipType.Horizontal)
                                {
                                    // The flip runs inside a delegate handed to
                                    // ThreadExecution.Execute; the flipped copy is saved in the
                                    // format that GetImageFormat picks from the destination path
                                    // and is then disposed. Horizontal and Vertical are tested
                                    // separately, so any other FlipType value writes no file.
                                    ThreadExecution.Execute(new ThreadExecution.Function(delegate
                                    {
                                        Bitmap rotateImgHorizontal = ImageClient.ImageClient.RotateImageHorizontal(srcImag);
                                        ImageFormat imgformat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                        rotateImgHorizontal.Save(fileConstruct.Destination, imgformat);
                                        rotateImgHorizontal.Dispose();
                                    }), this);
                                }

                                //Flip image Vertical
                                if (binder.FlipType == FlipType.Vertical)
                                {
                                    ThreadExecution.Execute(new ThreadExecution.Function(delegate
                                    {
                                        Bitmap rotateImgVertical = ImageClient.ImageClient.RotateImageVertical(srcImag);
                                        ImageFormat imgformat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                        rotateImgVertical.Save(fileConstruct.Destination, imgformat);
                                        rotateImgVertical.Dispose();
                                    }), this);
                                }
                            }
                            else
                            {
                                MuffleFile(fileConstruct, delegate()
                                {
                                    throw new ActivityException(ImageErrors.ImageNotValid, R.ImangeFilenotExist_f);
                                });
                            }
                            srcImag.Dispose();
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Access failures become an ImageNotValid result that carries the
                            // system message.
                            MuffleFile(fileConstruct, delegate()
                            {
                                throw new ActivityException(ImageErrors.ImageNotValid, e.Message);
                            });
                        }
                        catch (AmAbortException)
                        {
                            // Abort is rethrown before the general handler so that a stop request
                            // is not recorded as a per-file failure.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // An out-of-memory error is reported as an invalid image that names
                            // the source file; all other errors are reported as ImageFailed with
                            // the exception message.
                            if (ex is OutOfMemoryException)
                            {
                                MuffleFile(fileConstruct, delegate()
                                {
                                    throw new ActivityException(ImageErrors.ImageNotValid, R.ImageNotValid_f, fileConstruct.Source);
                                });
                            }
                            else
                            {
                                MuffleFile(fileConstruct, delegate()
                                {
                                    throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message);
                                });
                            }
                        }
                        finally
                        {
                            srcImag?.Dispose();
                        }

                        // The archive flag is cleared only when a file exists at the destination
                        // and ResetArchiveFlag is set.
                        if(System.IO.File.Exists(fileConstruct.Destination))
                        {
                            if (binder.ResetArchiveFlag)
                            {
                                //Toggle File Attribute from Archive to Normal
                                ToggleFileAttribute(fileConstruct.Destination, System.IO.FileAttributes.Archive);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(dataset))
                    {
                        // A row is added for every listed file, including files that
                        // CheckFileOptions rejected, so the dataset holds one line per file.
                        ds.Rows.Add(ds.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error));
                    }
                    Progress = 85;
                }
                Progress = 90;
                if (!string.IsNullOrEmpty(dataset))
                {
                    CreateDataset(dataset, ds);
                }
                // An empty file list produces an ImageNotValid "no file found" error through
                // Muffle, and only after the dataset has been created.
                if (countFile == 0)
                {
                    Muffle(delegate()
                    {
                        throw new ActivityException(ImageErrors.ImageNotValid, R.NoFilefound_f);
                    });
                }
            }
            catch (AmAbortException)
            {
                throw;
            }
            catch (BelveNexException)
            {
                // Abort and BelveNexException pass through unchanged; any other exception escaping
                // the loop is wrapped as an ErrorFileSystem activity error.
                throw;
            }
            catch (System.Exception e)
            {
                throw new ActivityException(ImageErrors.ErrorFileSystem, R.ErrorFileSystemFailed_f, e.Message);
            }
            Progress = 95;
        }
    }
}

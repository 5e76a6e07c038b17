/*
 * Resizes the image files listed from a source path and writes each result to a destination path.
 * It can also record one result row per file in a named dataset. Three modes are supported: a
 * fixed width and height, a percentage of the original size, or a target disk size reached by
 * shrinking step by step. Per-file problems are handed to MuffleFile with the file's
 * FileConstruct. Aborts and BelveNexException propagate unchanged, and any other escaping
 * exception ends the step as a file-system ActivityException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Resources.Plugins.OCR;

namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    [ActivityRuntime(Executes = typeof(ResizeActivity))]
    public class ResizeRuntime : ImageRuntime
    {
        /// <summary>
        /// Resolves the paths and lists the input files, then processes them one at a time. Each
        /// file gets a FileConstruct that starts as Success and is passed to CheckFileOptions and
        /// to any MuffleFile call, and its final state becomes the file's dataset row.
        /// </summary>
        protected override void ExecuteStep(ExecuteArgs args)
        {
            ResizeBinder binder = (ResizeBinder)args.Binder;
            string outputDatasetName = binder.Dataset;
            // The dataset is only built when an output name is set, and every later use sits
            // behind the same IsNullOrEmpty check, so a null dataset is never touched.
            DataSet dataset = string.IsNullOrEmpty(outputDatasetName) ? null : new DataSet(new string[] { "Source", "Destination", "Result", "Message" });
            
            int listCount = 0;
            
            String sourcePath = binder.RSourceImage;
            String destinationPath = binder.RDestinationImage;
            
            // The resolved sourcePath is also passed to GenerateOutputFileName for every file, so
            // destinations are computed from the resolved form, not the bound one.
            sourcePath = GetInputSourcePath(sourcePath);
            destinationPath = GetOutputDestinationPath(destinationPath);
            List<string> filelist =  GetFileList(sourcePath, binder);
            listCount = filelist.Count;

            // If Muffle returns, the loop below does nothing, and an empty dataset is still stored
            // when a dataset name was set.
            if (listCount == 0)
            {
                Muffle(() => { throw new ActivityException(ImageErrors.ImangeFilenotExist, R.NoFilefound_f); });
            }

            // Progress goes to 30 after listing, then each file moves it to 40, 45 and 85. It
            // therefore cycles per file rather than growing with the file count, and 90 and 95
            // mark the end.
            Progress = 30;

            int width, height;
            int resizedW, resizedH;
            Double percentage, resizedWD, resizedHD, dWidth, dHeight;
            
            try
            {
                foreach (string fileItem in filelist)
                {
                    // Abort is checked once per file, before any work on it. An abort raised
                    // during a resize is rethrown by the AmAbortException catch of each enclosing
                    // try, so it reaches the caller unchanged.
                    if (IsTaskAborting)
                    {
                        throw new AmAbortException();
                    }

                    Progress = 40;

                    // Construct resizing file structure
                    FileConstruct fileConstruct = new FileConstruct();
                    fileConstruct.Result = (int)ResultCodes.Success;
                    fileConstruct.IsDirectory = false;

                    fileConstruct.Source = fileItem;
                    fileConstruct.Destination = GenerateOutputFileName(sourcePath, fileItem, destinationPath, binder.PreserveFolderStructure);

                    // CheckFileOptions may set Result to something other than Success. Such a file
                    // is not resized but still gets a dataset row.
                    CheckFileOptions(binder, fileConstruct);

                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        Bitmap srcImag = null;
                        try
                        {
                            // The bitmap is only used to read the pixel size in the percent and
                            // disk-size modes, since ImageClient resizes from the file path.
                            // Image.FromFile throws OutOfMemoryException for a file that is not a
                            // valid image, which the outer catch reports as ImageNotValid.
                            srcImag = (Bitmap)System.Drawing.Image.FromFile(fileConstruct.Source);
                            Progress = 45;            
                            if (srcImag != null)
                            {
                                //Resize By Height or Width
                                if (binder.ResizeType == ResizeType.ByResolution)
                                {
                                    // Width and height are used exactly as bound, with no
                                    // aspect-ratio adjustment, so 800 by 600 on a 1920 by 1080
                                    // image yields 800 by 600.
                                    width = binder.RWidth;
                                    height = binder.RHight;

                                    Log(R.ActivityResizingbyWidth, fileConstruct.Source, width, height);

                                    try
                                    {
                                        ThreadExecution.Execute(() => {
                                            ImageClient.ImageClient.ResizeImage(fileConstruct.Source, fileConstruct.Destination, width, height);
                                        }, this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        // The AmAbortException catch comes first, so an abort is
                                        // never reported as an image error. Any other failure goes
                                        // to MuffleFile with its message.
                                        MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageErros, R.ImageErros, ex.Message); });
                                    }

                                    PumpMessages();
                                }

                                // Resize By Percentage
                                if (binder.ResizeType == ResizeType.ByPercent)
                                {
                                    percentage = binder.RPercentage;
                                    Log(R.ActivityResizingbyPercentage, fileConstruct.Source, binder.RPercentage);

                                    dWidth = srcImag.Width;
                                    dHeight = srcImag.Height;
                                    // Both sides scale by the same factor: 50 on a 1920 by 1080
                                    // image gives 960 by 540. Convert.ToInt32 rounds to nearest
                                    // with ties to even, so 25 percent of 1002 (250.5) becomes
                                    // 250.
                                    resizedWD = dWidth * (percentage / 100);
                                    resizedHD = dHeight * (percentage / 100);
                                    resizedW = Convert.ToInt32(resizedWD);
                                    resizedH = Convert.ToInt32(resizedHD);

                                    try
                                    {
                                        ThreadExecution.Execute(() => {
                                            ImageClient.ImageClient.ResizeImage(fileConstruct.Source, fileConstruct.Destination, resizedW, resizedH);
                                        }, this);
                                    }
                                    catch (AmAbortException)
                                    {
                                        throw;
                                    }
                                    catch (Exception ex)
                                    {
                                        MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageErros, R.ImageErros, ex.Message); });
                                    }

                                    PumpMessages();
                                }

                                //Resize By Target Disk Usage
                                if (binder.ResizeType == ResizeType.ByDiskSpace)
                                {
                                    int targetFileSize = binder.RDiskSize;
                                    Double requiredFileSizeD = Convert.ToDouble(targetFileSize);

                                    Log(R.ActivityResizingbyDisksize, fileConstruct.Source, targetFileSize.ToString());

                                    // RDiskSize is treated as kilobytes, so 200 becomes 204800
                                    // bytes.
                                    requiredFileSizeD = requiredFileSizeD * 1024.00;
                                    long requiredFileSize = Convert.ToInt64(requiredFileSizeD);

                                    FileInfo source = new FileInfo(fileConstruct.Source);

                                    // The target must be strictly smaller than the source file.
                                    // For example, a 300 KB target for a 250 KB source leads to
                                    // Filesizegreater.
                                    if (!(requiredFileSize < source.Length))
                                    {
                                        MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.Filesizegreater, R.Filesizegreater); });
                                    }

                                    dWidth = srcImag.Width;
                                    dHeight = srcImag.Height;

                                    // Because i drops by 2 in the body and by 1 in the header, the
                                    // scales tried are 98, 95, 92 and so on down to 2 percent, 33
                                    // attempts in all. Each attempt overwrites the same
                                    // destination, and the first one at or below the target ends
                                    // the loop.
                                    for (int i = 100; i > 2; i--)
                                    {
                                        i -= 2;
                                        Double percentageD = Convert.ToDouble(i);
                                        resizedWD = dWidth * (percentageD / 100);
                                        resizedHD = dHeight * (percentageD / 100);
                                        resizedW = Convert.ToInt32(resizedWD);
                                        resizedH = Convert.ToInt32(resizedHD);

                                        System.Threading.Thread.Sleep(10);  // Delay 10 milliseconds, ensure the image creation finished
                                    
                                        try
                                        {
                                            ThreadExecution.Execute(() => {
                                                ImageClient.ImageClient.ResizeImage(fileConstruct.Source, fileConstruct.Destination, resizedW, resizedH);
                                            }, this);
                                        }
                                        catch (AmAbortException)
                                        {
                                            throw;
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed attempt deletes the destination it may have
                                            // left before the error is reported.
                                            File.Delete(fileConstruct.Destination);
                                            MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageErros, R.ImageErros, ex.Message); });
                                        }

                                        PumpMessages();

                                        // The size is read back from disk after each attempt
                                        // rather than estimated from the pixel count.
                                        FileInfo destination = new FileInfo(fileConstruct.Destination);

                                        if (requiredFileSize >= destination.Length)
                                        {
                                            break;
                                        }
                                        // Targets below 4096 bytes (an RDiskSize under 4) fail
                                        // only after an attempt has come out too large. The
                                        // oversized output is deleted before Filesizeless is
                                        // reported, so a tiny target already met by the 98 percent
                                        // attempt still succeeds through the break above.
                                        if (requiredFileSize < 4096)
                                        {
                                            File.Delete(fileConstruct.Destination);
                                            MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.Filesizeless, R.Filesizeless); });
                                        }
                                    }
                                }

                            }
                            else
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImangeFilenotExist, R.ImangeFilenotExist_f, fileConstruct.Source); });
                            }
                            // The finally block disposes the bitmap again, and that call is what
                            // releases the source file when an exception leaves the block before
                            // this line.
                            srcImag.Dispose();

                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // An UnauthorizedAccessException from loading, resizing or the size
                            // checks is reported under ImangeFilenotExist with the system message.
                            MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImangeFilenotExist, e.Message); });
                        }
                        catch (AmAbortException)
                        {
                            throw;
                        }
                        catch (BelveNexException)
                        {
                            // BelveNexException is rethrown ahead of the generic catch, so it is
                            // not rewrapped as ImageFailed for this file.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // For Image.FromFile, OutOfMemoryException signals an unreadable image
                            // format, so it maps to ImageNotValid. Everything else maps to
                            // ImageFailed with the original message.
                            if (ex is OutOfMemoryException)
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageNotValid, R.ImageNotValid_f, fileConstruct.Source); });
                            }
                            else
                            {
                                MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message); });
                            }
                            
                        }
                        finally
                        {
                            srcImag?.Dispose();
                        }
                        // The archive attribute is toggled only when a destination file exists, so
                        // files that were never written, or were deleted above, are left alone.
                        if (File.Exists(fileConstruct.Destination))
                        {
                            if (binder.ResetArchiveFlag)
                            {
                                ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                            }
                        }
                    }

                    // store conversion result
                    if (!string.IsNullOrEmpty(outputDatasetName))
                    {
                        // A row is added for every file in the list, including those skipped by
                        // CheckFileOptions. It holds the final Result and Error of its
                        // FileConstruct.
                        dataset.Rows.Add(dataset.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error));
                    }

                    Progress = 85;
                }

                Progress = 90;

                // store dataset
                if (!string.IsNullOrEmpty(outputDatasetName))
                {
                    // The dataset is stored only after the whole loop, so an abort or rethrown
                    // exception part-way through stores none of the collected rows.
                    CreateDataset(outputDatasetName, dataset);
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
                // Any other exception escaping the loop ends the whole step, wrapped as a
                // file-system error carrying the original message.
                throw new ActivityException(ImageErrors.ErrorFileSystem, R.ErrorFileSystemFailed_f, ex.Message);
            }

            Progress = 95;

        }
    }
}

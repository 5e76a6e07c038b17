/*
 * Merges each image found under a source path with one fixed second image (RSourceImage2), placing
 * them side by side or stacked, and saves each result to a matching destination path. ExecuteStep
 * checks for an empty file list before the loop. Each file then goes through CheckFileOptions,
 * loading and orienting both images, and the merge call chosen by MergeType. Per-file failures are
 * routed through MuffleFile and recorded in an optional dataset. Aborts and BelveNexExceptions
 * propagate unchanged, and other exceptions are wrapped as file-system failures.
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
    /// Bound to MergeActivity through the ActivityRuntime attribute; the binder is cast to
    /// MergeBinder with no type check.
    /// </summary>
    [ActivityRuntime(Executes = typeof(BelveNex.Plugins.OCR.Activities.Image.MergeActivity))]
    public class MergeRuntime : ImageRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            MergeBinder binder = (MergeBinder)args.Binder;
            string datasetName = binder.Dataset;

            // Built only when a dataset name is set; later dataset uses repeat that same check.
            DataSet dataset = !string.IsNullOrEmpty(datasetName) ? new DataSet(new string[] { "Source", "Destination", "Result", "Message" }) : null;

            // Count number of valid files
            int fileCount = 0;

            string inputPath = binder.RSourceImage;
            string outputPath = binder.RDestinationImage;

            inputPath = this.GetInputSourcePath(inputPath);
            outputPath = this.GetOutputDestinationPath(outputPath);

            List<string> fileList = this.GetFileList(inputPath, binder);
            fileCount = fileList.Count;

            // Unlike the insert runtime, the empty-list case is raised before the loop, so when
            // Muffle returns the loop does nothing and an empty dataset is published.
            if (fileCount == 0)
            {
                this.Muffle(() =>
                    throw new ActivityException(ImageErrors.ImageFileNotExist, R.NoFilefound_f));
            }

            this.Progress = 30;

            try
            {
                foreach (string file in fileList)
                {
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

                    // A non-Success Result from CheckFileOptions skips loading, merging and the
                    // archive step, but the file still gets a dataset row.
                    CheckFileOptions(binder, fileConstruct);

                    if (fileConstruct.Result == (int)FileErrors.Success)
                    {
                        Image srcImag = null, srcImag1 = null;
                        try
                        {
                            // The second image's existence is checked for every source file,
                            // because the same RSourceImage2 is paired with each one.
                            if (!System.IO.File.Exists(binder.RSourceImage2))
                            {
                                this.MuffleFile(fileConstruct, () =>
                                    throw new ActivityException(ImageErrors.ImageFileNotExist, R.ImangeFilenotExist_f));
                            }

                            // Both files stay locked until disposed. A file GDI+ cannot decode
                            // throws OutOfMemoryException, reported below as ImageNotValid.
                            srcImag = Image.FromFile(fileConstruct.Source);
                            srcImag1 = Image.FromFile(binder.RSourceImage2);
                            // Both images are oriented before merging, so the merge sees their
                            // rotated dimensions.
                            ImageManager.OrientImage(srcImag);
                            ImageManager.OrientImage(srcImag1);


                            this.Progress = 45;

                            this.Log(R.ActivingMergingImageFiles, fileConstruct.Source, binder.RSourceImage2);

                            if (srcImag != null)
                            {
                                // MergeType uses the FlipType enum; Horizontal places the images
                                // side by side through MergeTwoImagesHorizontal.
                                if (binder.MergeType == FlipType.Horizontal)
                                {
                                    ThreadExecution.Execute(new ThreadExecution.Function(() =>
                                    {
                                        using (var img = ImageClient.MergeTwoImagesHorizontal(srcImag, srcImag1))
                                        {
                                            // The output format is chosen from the destination
                                            // path.
                                            var imf = ImageClient.GetImageFormat(fileConstruct.Destination);

                                            img.Save(fileConstruct.Destination, imf);
                                            img.Dispose();
                                        }
                                    }), this);
                                }

                                // Vertical stacks them instead; if MergeType is neither value, no
                                // output is written for this file.
                                if (binder.MergeType == FlipType.Vertical)
                                {
                                    ThreadExecution.Execute(new ThreadExecution.Function(() =>
                                    {
                                        using (var img = ImageClient.MergeTwoImagesVertical(srcImag, srcImag1))
                                        {
                                            var imf = ImageClient.GetImageFormat(fileConstruct.Destination);

                                            img.Save(fileConstruct.Destination, imf);
                                            img.Dispose();
                                        }
                                    }), this);
                                }
                            }
                            else
                            {
                                this.MuffleFile(fileConstruct, () =>
                                    throw new ActivityException(ImageErrors.ImageFileNotExist, R.ImangeFilenotExist_f));
                            }

                            srcImag.Dispose();
                            srcImag1.Dispose();
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Access denials on either image or the destination are reported as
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
                            // Application exceptions, including any raised by MuffleFile, bypass
                            // the generic handler so they keep their original code.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // OutOfMemoryException here is GDI+ rejecting an image file and is
                            // reported as ImageNotValid naming the source.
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
                            // The null-conditional disposes cover the case where the first load
                            // succeeded and the second threw.
                            srcImag?.Dispose();
                            srcImag1?.Dispose();
                        }

                        // if specified, reset archive flag on file
                        if (File.Exists(fileConstruct.Destination) && binder.ResetArchiveFlag)
                        {
                            // The Archive attribute is toggled only on a destination that exists
                            // and only when ResetArchiveFlag is set.
                            this.ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                        }
                    }

                    // Even if the file had an error we will populate the dataset
                    if (!string.IsNullOrEmpty(datasetName))
                    {
                        // Error lands in the Message column; rows are written whether or not the
                        // file succeeded.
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

                    this.Progress = 85;
                }

                this.Progress = 90;

                // Update dataset with file results if specified
                if (!string.IsNullOrEmpty(datasetName))
                {
                    // Published once after the loop, so an exception that leaves the loop prevents
                    // the dataset from being created.
                    this.CreateDataset(datasetName, dataset);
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
                // Any non-application, non-abort exception from the loop is wrapped as
                // ErrorSystemFail with its message.
                throw new ActivityException(ImageErrors.ErrorSystemFail, R.ErrorFileSystemFailed_f, ex.Message);
            }

            this.Progress = 95;
        }
    }
}

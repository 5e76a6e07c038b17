/*
 * Applies one image filter, chosen in the activity's binder, to every file that the source path
 * resolves to, and writes each result under the destination path. ExecuteStep validates both
 * paths, lists the input files and builds a FileConstruct record per file. The record carries the
 * source, the computed destination and a result code through option checks, image loading and the
 * selected filter, each of which is run through ThreadExecution. When a dataset name is set, one
 * row per file is collected and published after the loop. Per-file failures go to MuffleFile,
 * while aborts and BelveNex exceptions propagate to the caller.
 */
using System;
using System.Drawing;
using System.IO;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Activities.Image;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.ImageClient;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Resources.Plugins.OCR;
using BelveNex.Utilities.v11;
namespace BelveNex.Plugins.OCR.Runtime.Activities.Image
{
    /// <summary>
    /// Runtime bound to FilterActivity through the attribute, inheriting path handling, file
    /// listing, progress reporting and the Muffle helpers from ImageRuntime.
    /// </summary>
    [ActivityRuntime(Executes = typeof(FilterActivity))]
    public class FilterRuntime : ImageRuntime
    {
        
        protected override void ExecuteStep(ExecuteArgs args)
        {
            // The binder is cast without a check, so this runtime assumes the activity always
            // supplies a FilterBinder.
            var binder = (FilterBinder)args.Binder;
            
            var datasetName = binder.Dataset;
            
            // The dataset is only allocated when a name is given. Every later use repeats the same
            // IsNullOrEmpty test, so the null value is never touched. Its four columns match the
            // four values passed to CreateRow for each file.
            var dataset = !string.IsNullOrEmpty(datasetName) ? new DataSet(new[] { "Source", "Destination", "Result", "Message" }) : null;
            
            var inputLength = 0;
            
            var inputSourcePath = binder.RSourceImage;
            
            var inputDestinationPath = binder.RDestinationImage;
            
            // Validate pathnames
            inputSourcePath = GetInputSourcePath(inputSourcePath);
            inputDestinationPath = GetOutputDestinationPath(inputDestinationPath);
            
            // Get all files in input directory if any
            var list = GetFileList(inputSourcePath, binder);
            // The count is kept so that an empty listing can be reported as "no file found" after
            // the loop and after the dataset has been published.
            inputLength = list.Count;
            // Progress moves through fixed steps rather than a per-file fraction. For example,
            // with three files it runs 30, then 40, 45, 85 for each file, then 90 and 95.
            Progress = 30;
            try
            {
                foreach (var source in list)
                {
                    // Aborting is checked once per file, before any work on it, so a file already
                    // being filtered finishes before the abort is raised.
                    if (IsTaskAborting) throw new AmAbortException();
                    Progress = 40;
                    // Each record starts as Success. CheckFileOptions and the catch handlers below
                    // are the only places in this method that may change that before the filter
                    // runs.
                    var fileConstruct = new FileConstruct
                    {
                        Result = (int)ResultCodes.Success,
                        IsDirectory = false,
                        Source = source,
                        Destination = GenerateOutputFileName(inputSourcePath, source, inputDestinationPath, binder.PreserveFolderStructure)
                    };
                    
                    CheckFileOptions(binder, fileConstruct);
                    
                    // Files rejected by CheckFileOptions skip loading, filtering and the
                    // archive-flag step, but they still get a dataset row below.
                    if (fileConstruct.Result == (int)ResultCodes.Success)
                    {
                        Bitmap srcImag = null;
                        try
                        {
                            // Image.FromFile throws OutOfMemoryException for files GDI+ cannot
                            // decode as an image, which the general catch below maps to
                            // UnsupportedImageFormat.
                            srcImag = (Bitmap)System.Drawing.Image.FromFile(fileConstruct.Source);
                            
                            // The image is reoriented before filtering so every filter works on
                            // the same corrected pixels.
                            srcImag.OrientImage();
                            Progress = 45;
                            
                            
                            
                            if (srcImag != null)
                            {
                                
                                
                                // A FilterType with no matching case writes nothing, and the
                                // record keeps its Success result.
                                switch (binder.FilterType)
                                {
                                    case FilterType.GreyScale:
                                        // The log entry names the filter and the destination path.
                                        Log(R.ActivityFilterImage, FilterType.GreyScale.ToString(),fileConstruct.Destination);
                                        
                                        ThreadExecution.Execute(() =>
                                        {
                                            
                                            // The filtered copy is a new bitmap that is disposed
                                            // after saving. The source bitmap is released
                                            // separately after the switch.
                                            Bitmap greyscaleBySaturation = ImageClient.ImageClient.GrayscaleBySaturation(srcImag, 0);
                                            
                                            // The output encoding is derived from the destination
                                            // file name rather than the source format.
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            greyscaleBySaturation.Save(fileConstruct.Destination, dstFormat);
                                            greyscaleBySaturation.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.InvertImage:
                                        Log(R.ActivityFilterImage, FilterType.InvertImage.ToString(), fileConstruct.Destination);
                                        // The alpha option is read into a local before the
                                        // delegate, so the delegate captures the value rather than
                                        // the binder.
                                        var invertAlpha = binder.InvertAlpha;
                                        
                                        ThreadExecution.Execute(() =>
                                        {
                                            
                                            
                                            Bitmap invert = ImageClient.ImageClient.Invert(srcImag, invertAlpha);
                                            
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            invert.Save(fileConstruct.Destination, dstFormat);
                                            invert.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.Sharpen:
                                        // Unlike the other filters, the sharpen and smooth log
                                        // entries take only the source path.
                                        Log(R.ActivitySharpenAdjust, fileConstruct.Source);
                                        var sharp = binder.RSharp;
                                        
                                        // A fresh ImageProcess is created per file. SetImage must
                                        // come before ApplySharpen, and GetImage returns the
                                        // processed result that is then saved.
                                        var ips = new ImageProcess();
                                        ips.SetImage(srcImag);
                                        
                                        ThreadExecution.Execute(() =>
                                        {
                                            
                                            ips.ApplySharpen(sharp);
                                            Bitmap bmSharpImage = ips.GetImage();
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            bmSharpImage.Save(fileConstruct.Destination, dstFormat);
                                            bmSharpImage.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.Smooth:
                                        Log(R.ActivitySmoothAdjust, fileConstruct.Source);
                                        // The smoothing amount comes from the binder. The blur,
                                        // mean-removal and emboss cases below instead pass fixed
                                        // constants.
                                        var smooth = binder.RSmooth;
                                        
                                        var ipSmooth = new ImageProcess();
                                        ipSmooth.SetImage(srcImag);
                                        ThreadExecution.Execute(() =>
                                        {
                                            ipSmooth.ApplySmooth(smooth);
                                            Bitmap bmSmoothImage = ipSmooth.GetImage();
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            bmSmoothImage.Save(fileConstruct.Destination, dstFormat);
                                            bmSmoothImage.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.GaussianBlur:
                                        Log(R.ActivityFilterImage, FilterType.GaussianBlur.ToString(), fileConstruct.Destination);
                                        // This value is fixed here rather than read from the
                                        // binder, so every Gaussian blur runs with the same
                                        // parameter.
                                        const double peak = 11;
                                        
                                        var ipg = new ImageProcess();
                                        ipg.SetImage(srcImag);
                                        ThreadExecution.Execute(() =>
                                        {
                                            ipg.ApplyGaussianBlur(peak);
                                            Bitmap bmGaussblurImage = ipg.GetImage();
                                            
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            bmGaussblurImage.Save(fileConstruct.Destination, dstFormat);
                                            bmGaussblurImage.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.MeanRemoval:
                                        Log(R.ActivityFilterImage, FilterType.MeanRemoval.ToString(),fileConstruct.Destination);
                                        // Fixed parameter for mean removal, independent of any
                                        // binder setting.
                                        const double width = 9;
                                        
                                        var ipm = new ImageProcess();
                                        ipm.SetImage(srcImag);
                                        ThreadExecution.Execute(() =>
                                        {
                                            ipm.ApplyMeanRemoval(width);
                                            Bitmap bmMeanRemoveImage = ipm.GetImage();
                                            
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            bmMeanRemoveImage.Save(fileConstruct.Destination, dstFormat);
                                            bmMeanRemoveImage.Dispose();
                                        }, this);
                                        break;
                                    case FilterType.EmbossLaplascian:
                                        Log(R.ActivityFilterImage, FilterType.EmbossLaplascian.ToString(), fileConstruct.Destination);
                                        // Fixed parameter passed to ApplyEmbossLaplacian.
                                        const double widthEmboss = 4;
                                        
                                        var ipe = new ImageProcess();
                                        ipe.SetImage(srcImag);
                                        ThreadExecution.Execute(() =>
                                        {
                                            ipe.ApplyEmbossLaplacian(widthEmboss);
                                            Bitmap bmEmbosslapascianImage = ipe.GetImage();
                                            
                                            var dstFormat = ImageClient.ImageClient.GetImageFormat(fileConstruct.Destination);
                                            bmEmbosslapascianImage.Save(fileConstruct.Destination, dstFormat);
                                            bmEmbosslapascianImage.Dispose();
                                        }, this);
                                        break;
                                }
                            }
                            else
                            {
                                // The failure is raised inside a delegate handed to MuffleFile
                                // together with the file record, instead of being thrown straight
                                // out of the loop.
                                MuffleFile(fileConstruct, () =>
                                {
                                    throw new ActivityException(ImageErrors.ImageInvalid, R.ImangeFilenotExist_f);
                                });
                            }
                            srcImag.Dispose();
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            // Access denial on read or write is reported with the exception's own
                            // message under ImageInvalid.
                            MuffleFile(fileConstruct, () =>
                            {
                                throw new ActivityException(ImageErrors.ImageInvalid, e.Message);
                            });
                        }
                        catch (AmAbortException)
                        {
                            // Aborts are rethrown from the per-file handler so they reach the
                            // outer handler and end the whole step.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // OutOfMemoryException is reported as an unsupported format, naming
                            // the source file. Any other exception is reported as a general image
                            // failure carrying its message.
                            if (ex is OutOfMemoryException)
                            {
                                MuffleFile(fileConstruct, () =>
                                {
                                    throw new ActivityException(ImageErrors.UnsupportedImageFormat, R.ImageNotValid_f, fileConstruct.Source);
                                });
                            }
                            else
                            {
                                MuffleFile(fileConstruct, () =>
                                {
                                    throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message);
                                });
                            }
                        }
                        finally
                        {
                            // The null check covers a FromFile call that threw before the variable
                            // was assigned.
                            srcImag?.Dispose();
                        }
                        // This step runs after any per-file handler, so it acts whenever a file
                        // exists at the destination path, even if this file's filter failed.
                        if (File.Exists(fileConstruct.Destination))
                        {
                            if (binder.ResetArchiveFlag)
                            {
                                ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive);
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(datasetName))
                    {
                        // The row is added for every listed file, whatever Result and Error the
                        // record holds after the checks and handlers.
                        dataset.Rows.Add(dataset.CreateRow(fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error));
                    }
                    Progress = 85;
                }
                Progress = 90;
                if (!string.IsNullOrEmpty(datasetName))
                {
                    // The dataset is published once, after all files, so an empty listing still
                    // produces an empty dataset before the no-file error is raised.
                    CreateDataset(datasetName, dataset);
                }
                if (inputLength == 0)
                {
                    // An empty input list is reported through Muffle only after the loop and the
                    // dataset step have both run.
                    Muffle(() =>
                    {
                        throw new ActivityException(ImageErrors.ImageInvalid, R.NoFilefound_f);
                    });
                }
            }
            catch (AmAbortException)
            {
                // Aborts pass through unchanged to the caller.
                throw;
            }
            catch (BelveNexException)
            {
                // BelveNex exceptions pass through unchanged instead of being rewrapped.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception that escapes the loop, such as one from the dataset step, is
                // wrapped as a file-system failure carrying its message.
                throw new ActivityException(ImageErrors.FileSystemFailed, R.ErrorFileSystemFailed_f, ex.Message);
            }
            // This final progress value is set only when the loop and dataset step finish without
            // an exception leaving the try block.
            Progress = 95;
        }
    }
}

/*
 * Applies one of four color adjustments (color in the HSB or RGB model, gamma, contrast or
 * brightness) to each image file the binder selects, and saves each result under a destination
 * path built from the source path. ExecuteStep resolves the source and destination roots and lists
 * the files. For each file it builds a FileConstruct, lets CheckFileOptions vet it, then loads,
 * adjusts and writes the bitmap. Per-file failures go through MuffleFile with that file's
 * construct, while an abort passes through both catch layers. When a dataset name is set, one row
 * per listed file is collected and published after the loop.
 */
namespace BelveNex.Plugins.OCR.Runtime.Activities.Image;

using System;
using System.Drawing;
using System.IO;

using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.ImageClient;
using ImageManager = BelveNex.Utilities.v11.ImageManager;
using R = BelveNex.Resources.Plugins.OCR.R;

[ActivityRuntime(Executes = typeof(BelveNex.Plugins.OCR.Activities.Image.ColorAdjustActivity))]
public class ColorAdjustRuntime : ImageRuntime
{
   protected override void ExecuteStep(ExecuteArgs args)
   {
      var binder = (ColorAdjustBinder) args.Binder;
      var datasetName = binder.Dataset;
      // The dataset is created only when a name was given, and every later use repeats the same
      // IsNullOrEmpty test, so the null case is never dereferenced.
      var dataset = !string.IsNullOrEmpty(datasetName) ? new DataSet(new[] { "Source", "Destination", "Result", "Message" }) : null;
      var fileCount = 0;
      var inputSourcePath = binder.RSourceImage;
      var outputDestinationPath = binder.RDestinationImage;
      inputSourcePath = GetInputSourcePath(inputSourcePath);
      outputDestinationPath = GetOutputDestinationPath(outputDestinationPath);
      // The list is built from the resolved source path, not the raw binder value, and the binder
      // is passed along for its selection settings.
      var files = GetFileList(inputSourcePath, binder);
      fileCount = files.Count;

      // An empty list is reported through Muffle rather than thrown here; if Muffle returns, the
      // loop runs zero times and a named dataset is published with no rows.
      if (fileCount == 0) { Muffle(() => { throw new ActivityException(ImageErrors.NoFileFound, R.NoFilefound_f); }); }

      // Progress uses fixed milestones, not a per-file fraction: each file sets it back to 45,
      // then 50 after loading and 85 when done, so with many files it cycles through those values
      // before reaching 90 and 95.
      Progress = 30;

      try
      {
         foreach (var file in files)
         {
            // The abort flag is polled once per file, before any work on that file starts.
            if (IsTaskAborting) throw new AmAbortException();
            
            Progress = 45;
            
            // Result starts as Success and CheckFileOptions may change it; only a file still at
            // Success is loaded and written, but a skipped file still gets a dataset row.
            var fileConstruct = new FileConstruct
            {
               Result = (int)ResultCodes.Success,
               IsDirectory = false,
               Source = file,
               Destination = GenerateOutputFileName(inputSourcePath, file, outputDestinationPath, binder.PreserveFolderStructure)
            };
            
            CheckFileOptions(binder, fileConstruct);
            
            if (fileConstruct.Result == (int)ResultCodes.Success)
            {
               Bitmap srcImag = null;

               try
               {
                  // Image.FromFile keeps the source file open until the bitmap is disposed, so the
                  // finally block's dispose also releases the source file when an adjustment
                  // fails.
                  srcImag = (Bitmap)Image.FromFile(fileConstruct.Source);

                  ImageManager.OrientImage(srcImag);

                  Progress = 50;

                  if (srcImag != null)
                  {
                     // Each case logs the source, copies the binder values into locals, and hands
                     // the adjust-and-save work to ThreadExecution.Execute with this runtime. The
                     // output encoder comes from GetImageFormat on the destination path, so the
                     // generated file name decides the saved format.
                     switch (binder.ColorAdjustType)
                     {
                        case ColorAdjustType.Color:
                           Log(R.ActivityColorAdjust, fileConstruct.Source);

                           // The HSB and RGB tests are two separate ifs; a color model that
                           // matches neither writes no output for this file.
                           if (binder.ColorModel == ColorModel.HSB)
                           {
                              var hSB = binder.RHue;
                              var sSB = binder.RSaturation;
                              var bSB = binder.RBrightnessHSB;

                              ThreadExecution.Execute(() =>
                                                      {
                                                         // The image returned by ImageClient.HSB is saved and
                                                         // then disposed inside the delegate, while srcImag
                                                         // itself is disposed by the code outside.
                                                         var image = ImageClient.HSB(srcImag, hSB, sSB, bSB);
                                                         var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                         image.Save(fileConstruct.Destination, format);
                                                         image.Dispose();
                                                      }, this);
                           }
                           if (binder.ColorModel == ColorModel.RGB)
                           {
                              var red = binder.RRedHSB;
                              var green = binder.RGreenHSB;
                              var blue = binder.RBlueHSB;

                              // The source bitmap is handed to ImageProcess before the delegate
                              // runs; ApplyColorFilter then works on that state and GetImage
                              // yields the image to save. The gamma, contrast and brightness cases
                              // follow the same set, apply, get and save order.
                              var ipcToolsColor = new ImageProcess();
                              ipcToolsColor.SetImage(srcImag);
                              ThreadExecution.Execute(() =>
                                                      {
                                                         ipcToolsColor.ApplyColorFilter(red, green, blue);
                                                         var image = ipcToolsColor.GetImage();
                                                         var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                         image.Save(fileConstruct.Destination, format);
                                                         image.Dispose();
                                                      }, this);
                           }
                           break;
                        
                        case ColorAdjustType.Gamma:
                           Log(R.ActivityGamaAdjust, fileConstruct.Source);

                           var redGama = binder.RRed;
                           var greenGama = binder.RGreen;
                           var blueGama = binder.RBlue;

                           var ipcToolGamma = new ImageProcess();
                           ipcToolGamma.SetImage(srcImag);
                           ThreadExecution.Execute(() =>
                                                   {
                                                      ipcToolGamma.ApplyGamma(redGama, greenGama, blueGama);
                                                      var image = ipcToolGamma.GetImage();
                                                      var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                      image.Save(fileConstruct.Destination, format);
                                                      image.Dispose();
                                                   }, this);
                           break;

                        case ColorAdjustType.Contrast:
                           Log(R.ActivityContrastAdjust, fileConstruct.Source);

                           var contrast = binder.RContrast;

                           var ipcToolContrast = new ImageProcess();
                           ipcToolContrast.SetImage(srcImag);
                           ThreadExecution.Execute(() =>
                                                   {
                                                      ipcToolContrast.ApplyContrast(contrast);
                                                      var image = ipcToolContrast.GetImage();
                                                      var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                      image.Save(fileConstruct.Destination, format);
                                                      image.Dispose();
                                                   }, this);
                           break;

                        case ColorAdjustType.Brightness:
                           Log(R.ActivityBrightnessAdjust, fileConstruct.Source);

                           var brightness = binder.RBright;

                           var ipcToolBrightness = new ImageProcess();
                           ipcToolBrightness.SetImage(srcImag);
                           ThreadExecution.Execute(() =>
                                                   {
                                                      ipcToolBrightness.ApplyBrightness(brightness);
                                                      var image = ipcToolBrightness.GetImage();
                                                      var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                      image.Save(fileConstruct.Destination, format);
                                                      image.Dispose();
                                                   }, this);
                           break;
                     }
                  }
                  else
                  {
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.NoFileFound, R.ImangeFilenotExist_f); });
                  }

                  srcImag.Dispose();
               }
               catch (AmAbortException) { throw; }
               catch (UnauthorizedAccessException e)
               {
                  // Access denials are filed under the NoFileFound code, carrying the system
                  // message.
                  MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.NoFileFound, e.Message); });
               }
               catch (Exception ex)
               {
                  // System.OutOfMemoryException is subclass of System.Exception and out of memory occurs when there are invalid dimension in image width/height source.
                  if (ex is OutOfMemoryException)
                  {
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.NoImage, R.ImageNotValid_f, fileConstruct.Source); });
                  }
                  else
                  {
                     // Any other error is recorded against this file with its message; if
                     // MuffleFile returns, the loop goes on to the next file.
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message); });
                  }
               }
               finally
               {
                  srcImag?.Dispose();
               }

               // The archive attribute is handled only when the destination exists after
               // processing, so a failed save with no earlier file leaves nothing to change.
               if (File.Exists(fileConstruct.Destination))
               {
                  if (binder.ResetArchiveFlag) { ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive); }
               }
            }

            // The Message column receives fileConstruct.Error, and rows are added for failed and
            // skipped files as well as successful ones.
            if (!string.IsNullOrEmpty(datasetName)) { dataset.Rows.Add(dataset.CreateRow(new object[] { fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error })); }
            
            Progress = 85;
         }
            
         Progress = 90;

         // The dataset is published once, after the loop, so an abort or a rethrown error during
         // the loop publishes no rows.
         if (!string.IsNullOrEmpty(datasetName)) { CreateDataset(datasetName, dataset); }
      }
      catch (AmAbortException) { throw; }
      catch (BelveNexException) { throw; }
      catch (Exception err) { throw new ActivityException(ImageErrors.ErrorFileSystemFailed, R.ErrorFileSystemFailed_f, err.Message); }

      Progress = 95;
   }
}

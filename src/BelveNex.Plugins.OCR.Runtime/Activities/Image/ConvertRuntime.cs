/*
 * Converts each selected image file to the format chosen by ConvertType and writes it to a
 * destination path whose extension is replaced by the lowercased format name. ExecuteStep resolves
 * the paths, lists the files, and for each one builds a FileConstruct, lets CheckFileOptions vet
 * it, loads the bitmap and saves it with the target ImageFormat. Per-file errors are recorded
 * through MuffleFile; a named dataset collects one row per listed file and is published after the
 * loop.
 */
namespace BelveNex.Plugins.OCR.Runtime.Activities.Image;

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using ImageManager = BelveNex.Utilities.v11.ImageManager;
using R = BelveNex.Resources.Plugins.OCR.R;

[ActivityRuntime(Executes = typeof(BelveNex.Plugins.OCR.Activities.Image.ConvertActivity))]
public class ConvertRuntime : ImageRuntime
{
   protected override void ExecuteStep(ExecuteArgs args)
   {
      var binder = (ConvertBinder) args.Binder;
      var datasetName = binder.Dataset;
      var dataset = !string.IsNullOrEmpty(datasetName) ? new DataSet(new[] { "Source", "Destination", "Result", "Message" }) : null;
      var fileCount = 0;
      var inputSourcePath = binder.RSourceImage;
      var outputDestinationPath = binder.RDestinationImage;
      inputSourcePath = GetInputSourcePath(inputSourcePath);
      outputDestinationPath = GetOutputDestinationPath(outputDestinationPath);
      var files = GetFileList(inputSourcePath, binder);
      fileCount = files.Count;

      // With no files, the failure is passed to Muffle; if Muffle returns, the loop does nothing
      // and an empty named dataset is still published.
      if (fileCount == 0) { Muffle(() => { throw new ActivityException(ImageErrors.NoFileFound, R.NoFilefound_f); }); }

      Progress = 30;

      try
      {
         foreach (var file in files)
         {
            if (IsTaskAborting) throw new AmAbortException();
            
            Progress = 45;
            
            var fileConstruct = new FileConstruct
            {
               Result = (int)ResultCodes.Success,
               IsDirectory = false,
               Source = file,
               Destination = Path.ChangeExtension(GenerateOutputFileName(inputSourcePath, file, outputDestinationPath, binder.PreserveFolderStructure), "." + binder.ConvertType.ToString().ToLowerInvariant())
            };
            
            CheckFileOptions(binder, fileConstruct);
            
            // Files that CheckFileOptions has marked with a non-success result are neither loaded
            // nor converted, but they still get a dataset row below.
            if (fileConstruct.Result == (int)ResultCodes.Success)
            {
               Bitmap img = null;
               
               try
               {
                  img = (Bitmap)Image.FromFile(fileConstruct.Source);

                  ImageManager.OrientImage(img);

                  Progress = 55;

                  if (img != null)
                  {
                     var dest = string.Empty;
                     // For each named format, dest is rebuilt with the extension Destination
                     // already carries, for example Png gives ".png" both times, so both name the
                     // same file. Only the default branch falls back to the BMP encoder.
                     switch (binder.ConvertType)
                     {
                        case ConvertType.Bmp:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".bmp");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           // The ImageFormat argument, not the file extension, selects the encoder
                           // that Save uses.
                           img.Save(dest, ImageFormat.Bmp);
                           break;
                        case ConvertType.Gif:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".gif");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           img.Save(dest, ImageFormat.Gif);
                           break;
                        case ConvertType.Jpeg:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".jpeg");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           img.Save(dest, ImageFormat.Jpeg);
                           break;
                        case ConvertType.Png:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".png");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           img.Save(dest, ImageFormat.Png);
                           break;
                        case ConvertType.Tiff:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".tiff");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           img.Save(dest, ImageFormat.Tiff);
                           break;
                        default:
                           dest = Path.ChangeExtension(fileConstruct.Destination, ".bmp");
                           Log(R.ActivityConvertingImage, fileConstruct.Source, dest);
                           img.Save(dest, ImageFormat.Bmp);
                           break;
                     }
                  }
                  else
                  {
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.NoFileFound, R.ImangeFilenotExist_f); });
                  }
               }
               catch (UnauthorizedAccessException e)
               {
                  // Access denials are filed under the NoFileFound code, keeping the system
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
                     // Other failures are recorded against this file with the exception message;
                     // if MuffleFile returns, the next file is processed.
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message); });
                  }
               }
               finally
               {
                  // Disposing in finally releases the source file that Image.FromFile held open,
                  // whether or not the save succeeded.
                  img?.Dispose();
               }

               PumpMessages();

               // The check uses Destination rather than dest; for the named formats these are the
               // same path.
               if (File.Exists(fileConstruct.Destination))
               {
                  if (binder.ResetArchiveFlag) { ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive); }
               }
            }

            // The Message column is filled from fileConstruct.Error, and failed or skipped files
            // are included.
            if (!string.IsNullOrEmpty(datasetName)) { dataset.Rows.Add(dataset.CreateRow(new object[] { fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error })); }
            
            Progress = 85;
         }
            
         Progress = 90;

         // Publishing happens once, after the loop, so an abort during the loop leaves no dataset.
         if (!string.IsNullOrEmpty(datasetName)) { CreateDataset(datasetName, dataset); }
      }
      catch (AmAbortException) { throw; }
      catch (BelveNexException) { throw; }
      catch (Exception err) { throw new ActivityException(ImageErrors.ErrorFileSystemFailed, R.ErrorFileSystemFailed_f, err.Message); }

      Progress = 95;
   }
}

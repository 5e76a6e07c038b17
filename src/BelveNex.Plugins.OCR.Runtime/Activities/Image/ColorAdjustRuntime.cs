namespace BelveNex.Plugins.OCR.Runtime.Activities.Image;

using System;
using System.Drawing;
using System.IO;

using BelveNex.Plugins;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.ImageClient;
using ImageManager = BelveNex.Utilities.v11.ImageManager;
using Ie = System.UnauthorizedAccessException;
using R = BelveNex.Resources.Plugins.OCR.R;

[ActivityRuntime(Executes = typeof(BelveNex.Plugins.OCR.Activities.Image.ColorAdjustActivity))]
public class ColorAdjustRuntime : ImageRuntime
{
   protected override void ExecuteStep(ExecuteArgs args)
   {
      var b = (ColorAdjustBinder) args.Binder;
      var ds = b.Dataset;
      var dss = !string.IsNullOrEmpty(ds) ? new DataSet(new[] { "Source", "Destination", "Result", "Message" }) : null;
      var n = 0;
      var s = b.RSourceImage;
      var d = b.RDestinationImage;
      s = GetInputSourcePath(s);
      d = GetOutputDestinationPath(d);
      var files = GetFileList(s, b);
      n = files.Count;

      if (n == 0) { Muffle(() => { throw new ActivityException(ImageErrors.NoFileFound, R.NoFilefound_f); }); }

      Progress = 30;

      try
      {
         foreach (var file in files)
         {
            if (IsTaskAborting) throw new AmAbortException();
            
            Progress = 45;
            
            var fileConstruct = new FileConstruct
            {
               Result = 0,
               IsDirectory = false,
               Source = file,
               Destination = GenerateOutputFileName(s, file, d, b.PreserveFolderStructure)
            };
            
            CheckFileOptions(b, fileConstruct);
            
            if (fileConstruct.Result == 0)
            {
               Bitmap srcImag = null;

               try
               {
                  srcImag = (Bitmap)Image.FromFile(fileConstruct.Source);

                  ImageManager.OrientImage(srcImag);

                  Progress = 50;

                  if (srcImag != null)
                  {
                     switch (b.ColorAdjustType)
                     {
                        case ColorAdjustType.Color:
                           Log(R.ActivityColorAdjust, fileConstruct.Source);

                           if (b.ColorModel == ColorModel.HSB)
                           {
                              var h = b.RHue;
                              var s1 = b.RSaturation;
                              var b1 = b.RBrightnessHSB;

                              var hSB = h;
                              var sSB = s1;
                              var bSB = b1;

                              ThreadExecution.Execute(() =>
                                                      {
                                                         var image = ImageClient.HSB(srcImag, hSB, sSB, bSB);
                                                         var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                         image.Save(fileConstruct.Destination, format);
                                                         image.Dispose();
                                                      }, this);
                           }
                           if (b.ColorModel == ColorModel.RGB)
                           {
                              var r = b.RRedHSB;
                              var g = b.RGreenHSB;
                              var b1 = b.RBlueHSB;

                              var red = r;
                              var green = g;
                              var blue = b1;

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

                           var redGama = b.RRed;
                           var greenGama = b.RGreen;
                           var blueGama = b.RBlue;

                           var gammaV1 = redGama;
                           var gammaV2 = greenGama;
                           var gammaV3 = blueGama;

                           var ipcToolGamma = new ImageProcess();
                           ipcToolGamma.SetImage(srcImag);
                           ThreadExecution.Execute(() =>
                                                   {
                                                      ipcToolGamma.ApplyGamma(gammaV1, gammaV2, gammaV3);
                                                      var image = ipcToolGamma.GetImage();
                                                      var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                      image.Save(fileConstruct.Destination, format);
                                                      image.Dispose();
                                                   }, this);
                           break;

                        case ColorAdjustType.Contrast:
                           Log(R.ActivityContrastAdjust, fileConstruct.Source);

                           var contrast = b.RContrast;
                           var c = contrast;

                           var ipcToolContrast = new ImageProcess();
                           ipcToolContrast.SetImage(srcImag);
                           ThreadExecution.Execute(() =>
                                                   {
                                                      ipcToolContrast.ApplyContrast(c);
                                                      var image = ipcToolContrast.GetImage();
                                                      var format = ImageClient.GetImageFormat(fileConstruct.Destination);
                                                      image.Save(fileConstruct.Destination, format);
                                                      image.Dispose();
                                                   }, this);
                           break;

                        case ColorAdjustType.Brightness:
                           Log(R.ActivityBrightnessAdjust, fileConstruct.Source);

                           var bright = b.RBright;
                           var brightness = bright;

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
               catch (Ie e)
               {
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
                     MuffleFile(fileConstruct, () => { throw new ActivityException(ImageErrors.ImageFailed, R.ImageFailed_f, ex.Message); });
                  }
               }
               finally
               {
                  srcImag?.Dispose();
               }

               if (File.Exists(fileConstruct.Destination))
               {
                  if (b.ResetArchiveFlag) { ToggleFileAttribute(fileConstruct.Destination, FileAttributes.Archive); }
               }
            }

            if (!string.IsNullOrEmpty(ds)) { dss.Rows.Add(dss.CreateRow(new object[] { fileConstruct.Source, fileConstruct.Destination, fileConstruct.Result, fileConstruct.Error })); }
            
            Progress = 85;
         }
            
         Progress = 90;

         if (!string.IsNullOrEmpty(ds)) { CreateDataset(ds, dss); }
      }
      catch (AmAbortException) { throw; }
      catch (BelveNexException) { throw; }
      catch (Exception err) { throw new ActivityException(ImageErrors.ErrorFileSystemFailed, R.ErrorFileSystemFailed_f, err.Message); }

      Progress = 95;
   }
}

/*
 * Runs OCR line detection for the get-lines activity and stores the returned line rectangles in a
 * dataset. It checks the engine, image path, page selection and region, then builds an OCR
 * configuration and runs the chosen client on a worker thread through ThreadExecution. The page
 * input selects one of three client calls: a single numbered page, a list or range string passed
 * through as text, or all pages. Worker exceptions come back through ThreadExecution; aborts and
 * BelveNexException pass on unchanged, and any other exception is wrapped as an OCR failure.
 */
using System;
using System.IO;
using System.Linq;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.OCR.Binders.OCR;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Constructs;
using BelveNex.Plugins.OCR.Utilities;
using BelveNex.Plugins.Types;
using BelveNex.Resources.Plugins.OCR;
using System.Drawing;
using BelveNex.Plugins.OCR.Core;
using BelveNex.Plugins.OCR.Activities.OCR;

namespace BelveNex.Plugins.OCR.Runtime.Activities.OCR
{
    /// <summary>
    /// Runtime for the OCR get lines activity
    /// </summary>
    [ActivityRuntime(Executes = typeof(GetLinesActivity))]
    public class GetLinesRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as GetLinesBinder;

            // Tesseract needs AVX on this machine, and this check runs before any file or argument
            // validation, so an unsupported CPU is reported first.
            if (binder.OcrEngineType == OcrEngineType.TesseractEngine && !OCRUtility.IsAvxSupported())
                throw new ActivityException(OCRErrors.UnknownError, R.ErrorTessAvxNotSupported);

            string imagePath = binder.Image;

            if (File.Exists(imagePath) == false)
                throw new ActivityException(OCRErrors.ImageNotExist, R.ErrorFileNotExist_f, imagePath);

            if ((binder.AllPage == false) && (string.IsNullOrWhiteSpace(binder.Page)))
                throw new ActivityException(OCRErrors.InvalidArguments, R.ErrorInvalidPageNo);

            int pageNo = 1;
            bool singlePage = true;
            string pageString = binder.Page;
            // AllPage is tested first, so a blank or null Page is never dereferenced when all
            // pages are wanted. Any comma or dash, as in "1,3" or "2-5", sends the raw string to
            // the multi-page call. A plain "4" is parsed by GetInt into pageNo 4.
            if (binder.AllPage || pageString.Contains(",") || pageString.Contains("-"))
                singlePage = false;
            else
                pageNo = GetInt(nameof(binder.Page), pageString);

            Rectangle imgRect = new Rectangle();
            // The region is used only when all four text fields are non-blank. Otherwise imgRect
            // stays the default rectangle at 0,0 with zero size, and that is what the client calls
            // receive.
            if ((string.IsNullOrWhiteSpace(binder.Top) == false) &&
                (string.IsNullOrWhiteSpace(binder.Left) == false) &&
                (string.IsNullOrWhiteSpace(binder.Width) == false) &&
                (string.IsNullOrWhiteSpace(binder.Height) == false))
            {
                if (binder.RWidth == 0 || binder.RHeight == 0)
                {
                    throw new ActivityException(OCRErrors.IncorrectRegion, R.ErrorIncorrectRegion);
                }
                imgRect.Y = binder.RTop;
                imgRect.X = binder.RLeft;
                imgRect.Width = binder.RWidth;
                imgRect.Height = binder.RHeight;
            }

            var ocrConfig = new OCRConfigConstruct();
            ocrConfig.Scale = binder.RImageScale;
            ocrConfig.UseICR = binder.UseICR;
            ocrConfig.InvertImage = binder.InvertImage;
            // Only languages marked selected are passed, each as the string form of its ItemValue.
            ocrConfig.Languages = binder.Languages.Where(l => l.IsSelected).Select(l => l.ItemValue.ToString()).ToList();

            string filter = binder.Filter;
            bool matchCase = binder.MatchCase;
            string resultDataset = binder.RResultDataset;

            Log(R.ActivityRunningOCRGetLines, imagePath, resultDataset);
            Progress = 30;

            DataSet result = null;

            try
            {
                // ThreadExecution blocks until the worker ends. While it waits it raises Progress
                // by one per loop up to 80, and it throws AmAbortException if the task is
                // aborting, so result is set before CreateDataset reads it.
                ThreadExecution.Execute(() =>
                {
                    using (IOCRClient ocrClient = binder.OcrEngineType == OcrEngineType.TesseractEngine
                        ? new OCRTessClient(ocrConfig, imagePath, binder.PageSegMode)
                        : (IOCRClient)new OCRClient(ocrConfig))
                    {
                        if (binder.AllPage == false)
                        {
                            result = singlePage ? ocrClient.GetSinglePageLineRectangles(imagePath, pageNo, imgRect, filter, matchCase) :
                                                  ocrClient.GetSpecifiedPagesLineRectangles(imagePath, pageString, imgRect, filter, matchCase);
                        }
                        else
                        {
                            result = ocrClient.GetAllPagesLineRectangles(imagePath, imgRect, filter, matchCase);
                        }
                    }
                }, this);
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
                throw new ActivityException(OCRErrors.UnknownError, R.ErrorOcrFailed_f, ex.Message);
            }

            CreateDataset(resultDataset, result);

            Progress = 90;
        }
    }
}

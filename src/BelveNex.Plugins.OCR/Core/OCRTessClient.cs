using BelveNex.Plugins.OCR.Constructs;

namespace BelveNex.Plugins.OCR.Core
{
    /// <summary>
    /// The Tesseract engine's client: the default client's reading, with the page segmentation mode chosen.
    /// </summary>
    public class OCRTessClient : OCRClient
    {
        private readonly PageSegMode pageSegMode;

        /// <summary>Opens the image that the calls then read.</summary>
        public OCRTessClient(OCRConfigConstruct config, string imagePath, PageSegMode pageSegMode) : base(config)
        {
            this.pageSegMode = pageSegMode;
            Open(imagePath);
        }

        protected override string EngineArguments => " --psm " + (int)pageSegMode;
    }
}

using System.Collections.Generic;

namespace BelveNex.Plugins.OCR.Constructs
{
    /// <summary>How an OCR client prepares and reads a page.</summary>
    public class OCRConfigConstruct
    {
        /// <summary>The scale in per cent.</summary>
        public int Scale { get; set; } = 100;
        public bool ExactCopy { get; set; }
        public bool UseICR { get; set; }
        public bool InvertImage { get; set; }
        /// <summary>Tesseract language codes.</summary>
        public List<string> Languages { get; set; } = new List<string>();
    }
}

using System;
using BelveNex.Plugins.OCR.Core;

namespace BelveNex.Plugins.OCR.Binders.OCR
{
    public enum OcrEngineType
    {
        DefaultEngine,
        TesseractEngine
    }

    /// <summary>A language to read, by its Tesseract code.</summary>
    public class LanguageItem
    {
        public string ItemValue { get; set; }
        public bool IsSelected { get; set; }
    }

    /// <summary>The settings the OCR activities share.</summary>
    public abstract class OCRBinder
    {
        public string Image { get; set; }
        /// <summary>A page, or a list of them as "1,3,5-7".</summary>
        public string Page { get; set; } = "1";
        public bool AllPage { get; set; }
        /// <summary>A region is read when all four are set.</summary>
        public string Top { get; set; }
        public int RTop => Convert.ToInt32(Top);
        public string Left { get; set; }
        public int RLeft => Convert.ToInt32(Left);
        public string Width { get; set; }
        public int RWidth => Convert.ToInt32(Width);
        public string Height { get; set; }
        public int RHeight => Convert.ToInt32(Height);
        /// <summary>The scale in per cent at which the page is read.</summary>
        public string ImageScale { get; set; } = "100";
        public int RImageScale => Convert.ToInt32(ImageScale);
        /// <summary>Handwriting recognition: Tesseract has no counterpart, so it has no effect here.</summary>
        public bool UseICR { get; set; }
        public bool InvertImage { get; set; }
        public LanguageItem[] Languages { get; set; } = { new LanguageItem { ItemValue = "eng", IsSelected = true } };
        public OcrEngineType OcrEngineType { get; set; }
        public PageSegMode PageSegMode { get; set; } = PageSegMode.Auto;
    }

    public class GetTextBinder : OCRBinder
    {
        /// <summary>Keeps the page's spacing between words.</summary>
        public bool ExactCopy { get; set; }
        public string ResultVariable { get; set; }
        public string RResultVariable => ResultVariable;
    }

    /// <summary>The settings of Get lines and Get words: which texts to keep, and the dataset they go to.</summary>
    public abstract class OCRRectanglesBinder : OCRBinder
    {
        /// <summary>Only texts that contain it are kept; empty keeps all.</summary>
        public string Filter { get; set; }
        public bool MatchCase { get; set; }
        public string ResultDataset { get; set; }
        public string RResultDataset => ResultDataset;
    }

    public class GetLinesBinder : OCRRectanglesBinder { }

    public class GetWordsBinder : OCRRectanglesBinder { }
}

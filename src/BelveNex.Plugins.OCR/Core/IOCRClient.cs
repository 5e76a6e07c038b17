using System;
using System.Drawing;
using BelveNex.Plugins.Types;

namespace BelveNex.Plugins.OCR.Core
{
    /// <summary>
    /// Reads text from an image's pages. A region of Rectangle.Empty means the whole page; pages count from 1 and
    /// a list reads "1,3,5-7". Lines and words come back as rows of Text, Page, Left, Top, Width, Height in the page's
    /// own coordinates, keeping those that contain the filter.
    /// </summary>
    public interface IOCRClient : IDisposable
    {
        string GetSinglePageText(string imagePath, int page, Rectangle region);
        string GetSpecifiedPagesText(string imagePath, string pages, Rectangle region);
        string GetAllPagesText(string imagePath, Rectangle region);
        DataSet GetSinglePageLineRectangles(string imagePath, int page, Rectangle region, string filter, bool matchCase);
        DataSet GetSpecifiedPagesLineRectangles(string imagePath, string pages, Rectangle region, string filter, bool matchCase);
        DataSet GetAllPagesLineRectangles(string imagePath, Rectangle region, string filter, bool matchCase);
        DataSet GetSinglePageWordRectangles(string imagePath, int page, Rectangle region, string filter, bool matchCase);
        DataSet GetSpecifiedPagesWordRectangles(string imagePath, string pages, Rectangle region, string filter, bool matchCase);
        DataSet GetAllPagesWordRectangles(string imagePath, Rectangle region, string filter, bool matchCase);
    }

    /// <summary>Tesseract's page segmentation modes.</summary>
    public enum PageSegMode
    {
        OsdOnly = 0,
        AutoOsd = 1,
        AutoOnly = 2,
        Auto = 3,
        SingleColumn = 4,
        SingleBlockVertText = 5,
        SingleBlock = 6,
        SingleLine = 7,
        SingleWord = 8,
        CircleWord = 9,
        SingleChar = 10,
        SparseText = 11,
        SparseTextOsd = 12,
        RawLine = 13
    }
}

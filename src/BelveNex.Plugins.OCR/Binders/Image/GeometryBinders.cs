/*
 * Holds the settings of the flip, rotate, crop, resize, merge and insert steps, each adding its
 * own options to the shared file options. Numeric and colour values are stored as strings and
 * converted each time the matching R-prefixed property is read, so bad text fails only when that
 * property is read.
 */
using System;
using System.Drawing;

namespace BelveNex.Plugins.OCR.Binders.Image
{
    public enum FlipType
    {
        Horizontal,
        Vertical
    }

    public enum RotateType
    {
        Ninety,
        OneEighAdd,
        TwoSeveAdd,
        Dynamic,
        DeSkew
    }

    public enum ResizeType
    {
        ByResolution,
        ByPercent,
        ByDiskSpace
    }

    public enum InsertType
    {
        Image,
        String
    }

    /// <summary>Where an overlay goes: at Left,Top (FreeSpace), or at a corner or the centre, moved in by the pads.</summary>
    public enum OverlayImagePosition
    {
        FreeSpace,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center
    }

    public class FlipBinder : FileOptionsFilterBinder
    {
        public FlipType FlipType { get; set; }
    }

    public class RotateBinder : FileOptionsFilterBinder
    {
        public RotateType RotateType { get; set; }
        public string CustomDegree { get; set; }
        /// <summary>
        /// Convert.ToInt32 accepts only whole numbers: "90" gives 90, "90.5" throws
        /// FormatException, and null gives 0.
        /// </summary>
        public int RCustomDegree => Convert.ToInt32(CustomDegree);
    }

    public class CropBinder : FileOptionsFilterBinder
    {
        public string Top { get; set; }
        /// <summary>
        /// Crop has no defaults, so a Top that the step leaves out reads as 0 through
        /// Convert.ToInt32.
        /// </summary>
        public int RTop => Convert.ToInt32(Top);
        public string Left { get; set; }
        public int RLeft => Convert.ToInt32(Left);
        public string Width { get; set; }
        public int RWidth => Convert.ToInt32(Width);
        public string Hight { get; set; }
        public int RHight => Convert.ToInt32(Hight);
    }

    public class ResizeBinder : FileOptionsFilterBinder
    {
        public ResizeType ResizeType { get; set; }
        public string Width { get; set; }
        public int RWidth => Convert.ToInt32(Width);
        public string Hight { get; set; }
        public int RHight => Convert.ToInt32(Hight);
        public string Percentage { get; set; }
        public double RPercentage => Convert.ToDouble(Percentage);
        /// <summary>The target size in kilobytes.</summary>
        public string DiskSize { get; set; }
        public int RDiskSize => Convert.ToInt32(DiskSize);
    }

    public class MergeBinder : FileOptionsFilterBinder
    {
        /// <summary>
        /// Merge reuses FlipType, so its direction is Horizontal or Vertical and defaults to
        /// Horizontal.
        /// </summary>
        public FlipType MergeType { get; set; }
        public string SourceImage2 { get; set; }
        public string RSourceImage2 => SourceImage2;
    }

    public class InsertBinder : FileOptionsFilterBinder
    {
        public InsertType InsertType { get; set; }
        public string OverlayImage { get; set; }
        public string ROverlayImage => OverlayImage;
        public string OverlayString { get; set; }
        public string ROverlayString => OverlayString;
        public string Font { get; set; } = "DejaVu Sans";
        public string RFont => Font;
        /// <summary>A colour name or #RRGGBB.</summary>
        public string Color { get; set; } = "Black";
        /// <summary>
        /// ColorTranslator.FromHtml accepts a known colour name or a hex value, so both "Black" and
        /// "#FF0000" work; text it cannot read throws.
        /// </summary>
        public Color RColor => ColorTranslator.FromHtml(Color);
        public string Size { get; set; } = "12";
        public float RSize => Convert.ToSingle(Size);
        /// <summary>
        /// FontStyle is a flags enum whose 0 value is Regular, so an omitted element gives a
        /// regular font; Bold and Italic can be combined.
        /// </summary>
        public FontStyle MyFontStyle { get; set; }
        /// <summary>
        /// Defaults to FreeSpace, the first member, in which Left and Top place the overlay.
        /// </summary>
        public OverlayImagePosition OverlayImagePosition { get; set; }
        public string Left { get; set; } = "0";
        public int RLeft => Convert.ToInt32(Left);
        public string Top { get; set; } = "0";
        public int RTop => Convert.ToInt32(Top);
        public string LeftPad { get; set; } = "0";
        public int RLeftPad => Convert.ToInt32(LeftPad);
        public string TopPad { get; set; } = "0";
        public int RTopPad => Convert.ToInt32(TopPad);
    }
}

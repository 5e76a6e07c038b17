/*
 * Holds the settings of the filter, colour adjust and image recognition steps. Each numeric
 * setting is a string with a default and an R-prefixed property that converts it on read: Int32
 * for most settings and Double for the per-channel gammas. The recognition binder takes only the
 * filter options base, with a haystack, a needle, a tolerance and a dataset in place of a source
 * and destination.
 */
using System;

namespace BelveNex.Plugins.OCR.Binders.Image
{
    public enum FilterType
    {
        GreyScale,
        InvertImage,
        Sharpen,
        Smooth,
        GaussianBlur,
        MeanRemoval,
        EmbossLaplascian
    }

    public enum ColorAdjustType
    {
        Color,
        Gamma,
        Contrast,
        Brightness
    }

    public enum ColorModel
    {
        HSB,
        RGB
    }

    /// <summary>Which point of the found needle the dataset gives.</summary>
    public enum SearchBitmapPosition
    {
        TopLeft,
        Center
    }

    public class FilterBinder : FileOptionsFilterBinder
    {
        /// <summary>
        /// Defaults to GreyScale, the first member, when the step leaves it out.
        /// </summary>
        public FilterType FilterType { get; set; }
        public bool InvertAlpha { get; set; }
        /// <summary>The centre weight of the sharpen kernel.</summary>
        public string Sharp { get; set; } = "11";
        public int RSharp => Convert.ToInt32(Sharp);
        /// <summary>The centre weight of the smooth kernel.</summary>
        public string Smooth { get; set; } = "1";
        public int RSmooth => Convert.ToInt32(Smooth);
    }

    public class ColorAdjustBinder : FileOptionsFilterBinder
    {
        public ColorAdjustType ColorAdjustType { get; set; }
        /// <summary>
        /// Defaults to HSB, the first member.
        /// </summary>
        public ColorModel ColorModel { get; set; }
        public string Hue { get; set; } = "0";
        public int RHue => Convert.ToInt32(Hue);
        public string Saturation { get; set; } = "0";
        public int RSaturation => Convert.ToInt32(Saturation);
        public string BrightnessHSB { get; set; } = "0";
        public int RBrightnessHSB => Convert.ToInt32(BrightnessHSB);
        public string RedHSB { get; set; } = "0";
        public int RRedHSB => Convert.ToInt32(RedHSB);
        public string GreenHSB { get; set; } = "0";
        public int RGreenHSB => Convert.ToInt32(GreenHSB);
        public string BlueHSB { get; set; } = "0";
        public int RBlueHSB => Convert.ToInt32(BlueHSB);
        /// <summary>The gamma of each channel.</summary>
        public string Red { get; set; } = "1";
        public double RRed => Convert.ToDouble(Red);
        public string Green { get; set; } = "1";
        public double RGreen => Convert.ToDouble(Green);
        public string Blue { get; set; } = "1";
        public double RBlue => Convert.ToDouble(Blue);
        public string Contrast { get; set; } = "0";
        public int RContrast => Convert.ToInt32(Contrast);
        public string Bright { get; set; } = "0";
        public int RBright => Convert.ToInt32(Bright);
    }

    public class ImageRecognizeBinder : FileOptionsImageRecoBinder
    {
        public string HaystackImage { get; set; }
        public string RHaystackImage => HaystackImage;
        /// <summary>A needle file, or a folder and mask for several.</summary>
        public string NeedleImage { get; set; }
        public string RNeedleImage => NeedleImage;
        /// <summary>0 to 500: a fifth of it is the per cent each colour channel may differ.</summary>
        public string ToleranceValue { get; set; } = "0";
        /// <summary>
        /// Following the stated range, 250 lets each channel differ by 50 per cent, 500 by 100 per
        /// cent, and 0 needs an exact match. A value outside 0 to 500 is not rejected by this
        /// conversion.
        /// </summary>
        public int RToleranceValue => Convert.ToInt32(ToleranceValue);
        /// <summary>
        /// Defaults to TopLeft.
        /// </summary>
        public SearchBitmapPosition SearchBitmapPosition { get; set; }
        public string Dataset { get; set; }
        public string RDataset => Dataset;
    }
}

/*
 * Holds the convert step's settings: the shared file options plus the target format, which
 * defaults to Bmp because Bmp is the first ConvertType member.
 */
namespace BelveNex.Plugins.OCR.Binders.Image
{
    public enum ConvertType
    {
        Bmp,
        Gif,
        Jpeg,
        Png,
        Tiff
    }

    public class ConvertBinder : FileOptionsFilterBinder
    {
        public ConvertType ConvertType { get; set; }
    }
}

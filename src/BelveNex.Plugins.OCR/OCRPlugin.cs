namespace BelveNex.Plugins.OCR
{
    /// <summary>
    /// The OCR plug-in's definition: its assembly holds the activities, binders and enums that the host reads.
    /// </summary>
    public class OCRPlugin
    {
    }
}

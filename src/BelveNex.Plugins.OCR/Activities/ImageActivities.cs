using BelveNex.Plugins.OCR.Binders.Image;

namespace BelveNex.Plugins.OCR.Activities.Image
{
    public class ConvertActivity : Activity<ConvertBinder> { }
}

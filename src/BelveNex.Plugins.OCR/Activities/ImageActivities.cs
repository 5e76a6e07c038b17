/*
 * Declares one activity class per image operation. None of them adds members, so each one only
 * ties the generic Activity base to the binder type that holds that operation's step settings.
 */
using BelveNex.Plugins.OCR.Binders.Image;

namespace BelveNex.Plugins.OCR.Activities.Image
{
    public class ConvertActivity : Activity<ConvertBinder> { }

    public class FlipActivity : Activity<FlipBinder> { }

    public class RotateActivity : Activity<RotateBinder> { }

    public class CropActivity : Activity<CropBinder> { }

    public class ResizeActivity : Activity<ResizeBinder> { }

    public class MergeActivity : Activity<MergeBinder> { }

    public class InsertActivity : Activity<InsertBinder> { }

    public class FilterActivity : Activity<FilterBinder> { }

    public class ColorAdjustActivity : Activity<ColorAdjustBinder> { }

    /// <summary>
    /// ImageRecognizeBinder derives only from FileOptionsImageRecoBinder, so this activity has the
    /// filter options but no destination or overwrite settings.
    /// </summary>
    public class ImageRecognizeActivity : Activity<ImageRecognizeBinder> { }

    public class CaptureScreenActivity : Activity<CaptureScreenBinder> { }
}

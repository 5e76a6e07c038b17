/*
 * Declares the three OCR activities, each tying the generic Activity base to its own binder type.
 */
using BelveNex.Plugins.OCR.Binders.OCR;

namespace BelveNex.Plugins.OCR.Activities.OCR
{
    public class GetTextActivity : Activity<GetTextBinder> { }

    public class GetLinesActivity : Activity<GetLinesBinder> { }

    public class GetWordsActivity : Activity<GetWordsBinder> { }
}

using System.Runtime.InteropServices;

namespace BelveNex.Plugins.OCR.Utilities
{
    public static class OCRUtility
    {
        private const int PF_AVX_INSTRUCTIONS_AVAILABLE = 39;

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsProcessorFeaturePresent(int feature);

        /// <summary>Whether the processor has the AVX instructions that the Tesseract engine needs.</summary>
        public static bool IsAvxSupported()
        {
            return IsProcessorFeaturePresent(PF_AVX_INSTRUCTIONS_AVAILABLE);
        }
    }
}

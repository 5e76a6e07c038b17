/*
 * Constant log and error messages for the OCR and image activities. Many are composite format
 * strings whose numbered placeholders take values in order, as String.Format fills them. Being
 * const, each value is copied into every assembly that uses it when that assembly is compiled, so
 * changing a text means rebuilding those assemblies too.
 */
namespace BelveNex.Resources.Plugins.OCR
{
    /// <summary>The OCR plug-in's log and error strings.</summary>
    public static class R
    {
        public const string AccessDenied = "Access to the destination path is denied.";
        /// <summary>
        /// Takes six values: the source, then the four crop numbers in the order Crop takes them,
        /// then the destination.
        /// </summary>
        public const string ActivingCroppingImageFiles = "Cropping image {0} at left {1}, top {2}, width {3}, height {4} to {5}";
        public const string ActivingFilipingImageFiles = "Flipping image {0} to {1}";
        public const string ActivingMergingImageFiles = "Merging image {0} with {1}";
        /// <summary>
        /// Takes the source, the angle in degrees and the destination, in that order.
        /// </summary>
        public const string ActivingRotatingImageFilesCustom = "Rotating image {0} by {1} degrees to {2}";
        public const string ActivingRotatingImageFilesDeskew = "Deskewing image {0} to {1}";
        /// <summary>
        /// These three take the source and the destination, since the angle is written into each
        /// text.
        /// </summary>
        public const string ActivingRotatingImageFilesNinty = "Rotating image {0} by 90 degrees to {1}";
        public const string ActivingRotatingImageFilesOneEighty = "Rotating image {0} by 180 degrees to {1}";
        public const string ActivingRotatingImageFilesTwoSeventy = "Rotating image {0} by 270 degrees to {1}";
        public const string ActivitingOverlayImage = "Inserting image {0} into {1}";
        public const string ActivitingOverlayString = "Inserting text '{0}' into {1}";
        public const string ActivityActiveWindow = "Capturing the active window to {0}";
        public const string ActivityBrightnessAdjust = "Adjusting the brightness of {0}";
        public const string ActivityColorAdjust = "Adjusting the colour of {0}";
        public const string ActivityContrastAdjust = "Adjusting the contrast of {0}";
        public const string ActivityConvertingImage = "Converting image {0} to {1}";
        public const string ActivityDesktop = "Capturing desktop {0} to {1}";
        public const string ActivityFilterImage = "Applying filter {0} to {1}";
        public const string ActivityGamaAdjust = "Adjusting the gamma of {0}";
        public const string ActivityImageRecognizeImage = "Searching for image {0} in {1}";
        public const string ActivityPrimaryScreenCapture = "Capturing the primary screen to {0}";
        /// <summary>
        /// {1} is a size in kilobytes.
        /// </summary>
        public const string ActivityResizingbyDisksize = "Resizing image {0} to at most {1} KB";
        public const string ActivityResizingbyPercentage = "Resizing image {0} to {1} percent";
        /// <summary>
        /// {1} and {2} are the width and the height.
        /// </summary>
        public const string ActivityResizingbyWidth = "Resizing image {0} to {1} x {2}";
        /// <summary>
        /// {1} names the dataset, or for the text message below, the variable, that receives the
        /// result.
        /// </summary>
        public const string ActivityRunningOCRGetLines = "Reading the lines of {0} into dataset {1}";
        public const string ActivityRunningOCRGetText = "Reading the text of {0} into variable {1}";
        public const string ActivityRunningOCRGetWords = "Reading the words of {0} into dataset {1}";
        public const string ActivitySharpenAdjust = "Sharpening {0}";
        public const string ActivitySmoothAdjust = "Smoothing {0}";
        public const string ActivitySpecifiedRegion = "Capturing a region of the screen to {0}";
        public const string ActivityVirtulaScreenCapture = "Capturing the virtual screen to {0}";
        public const string DirectoryNotExist = "The destination folder does not exist.";
        /// <summary>
        /// Each message from here through ErrorFolderNotExist_f takes one value in {0}.
        /// </summary>
        public const string ErrorFileAlreadyExist_f = "The file {0} already exists.";
        public const string ErrorFileIsNewerThanSource_f = "The file {0} is not older than its source.";
        public const string ErrorFileNotExistAtDestination_f = "The file {0} does not exist at the destination.";
        public const string ErrorFileNotExist_f = "The file {0} does not exist.";
        public const string ErrorFileSystemFailed_f = "File system error: {0}";
        public const string ErrorFolderNotExist_f = "The folder {0} does not exist.";
        /// <summary>
        /// Holds no placeholder, so the rule it states is written into the text.
        /// </summary>
        public const string ErrorIncorrectRegion = "The region is incorrect: its width and height must not be 0.";
        public const string ErrorInvalidPageNo = "No page number is given.";
        public const string ErrorOcrFailed_f = "OCR failed: {0}";
        public const string ErrorTessAvxNotSupported = "The Tesseract engine needs a processor with AVX instructions.";
        public const string Filesizegreater = "The target size is not smaller than the file.";
        public const string Filesizeless = "The target size is too small to be met.";
        public const string FinenameMissing = "The destination file name is missing.";
        public const string ImageErros = "Image error: {0}";
        public const string ImageFailed_f = "Image operation failed: {0}";
        public const string ImageNotValid_f = "The file {0} is not a valid image.";
        public const string ImangeFilenotExist_f = "The image file {0} does not exist.";
        /// <summary>
        /// These two hold no placeholder, so String.Format would return them unchanged whatever
        /// values it is given.
        /// </summary>
        public const string NeedleimageSizeMore_f = "The needle image is larger than the haystack image.";
        public const string NoFilefound_f = "No file found.";
        /// <summary>
        /// Takes two values: the overlay image first, then the image it is drawn on.
        /// </summary>
        public const string OverlayimageGreater = "The overlay image {0} is larger than the image {1}.";
    }
}

/*
 * Numeric result codes for the image, OCR and screen capture activities, plus FileConstruct, which
 * pairs a source and destination path with an int result, an error text and a directory flag. Each
 * error enum numbers its members from 1, leaving 0 free, and FileErrors and ResultCodes each name
 * only that 0, as Success.
 */
namespace BelveNex.Plugins.OCR.Actions
{
    /// <summary>Error codes of the image activities; 0 is success.</summary>
    public enum ImageErrors
    {
        /// <summary>
        /// Only the first member has an explicit value and each later one is one more than the one
        /// before, so ErrorFileIsNewerThanSource is 2 and needleImageFilenotExistError is 27.
        /// Inserting or reordering members renumbers every member after the change.
        /// </summary>
        ErrorFileAlreadyExist = 1,
        ErrorFileIsNewerThanSource,
        ErrorFileNotExistAtDestination,
        ErrorFileSystem,
        ErrorFileSystemFailed,
        ErrorFolderNotExist,
        ErrorSystemFail,
        FileSystemFailed,
        Filesizegreater,
        Filesizeless,
        ImageErros,
        ImageFailed,
        ImageFileNotExist,
        ImageFileNotFount,
        ImageInvalid,
        ImageMthodError,
        ImageNotValid,
        ImangeFilenotExist,
        InvalidImage,
        NoFileFound,
        NoImage,
        OverlayImageGreater,
        S_IR_SourceImageInvalidFormatError,
        S_IR_SourceImageSystemFileError,
        UnsupportedImageFormat,
        imageFailedError,
        needleImageFilenotExistError
    }

    /// <summary>Error codes of the OCR activities.</summary>
    public enum OCRErrors
    {
        /// <summary>
        /// These count from 1 as well, so ImageNotExist is 1 and UnknownError is 4.
        /// </summary>
        ImageNotExist = 1,
        IncorrectRegion,
        InvalidArguments,
        UnknownError
    }

    /// <summary>Error codes of the screen capture activity.</summary>
    public enum ScreenCaptureError
    {
        DestinationFileDirectoryNotSpecifiedError = 1,
        DestinationFilePathIsInvalidError,
        OutputFileExistsError
    }

    public enum FileErrors
    {
        Success = 0
    }

    public enum ResultCodes
    {
        Success = 0
    }

    /// <summary>One file an activity works on, and its result.</summary>
    public class FileConstruct
    {
        public string Source { get; set; }
        public string Destination { get; set; }
        public int Result { get; set; }
        public string Error { get; set; }
        public bool IsDirectory { get; set; }
    }
}

/*
 * Holds the file selection and output settings that the image binders inherit.
 * FileOptionsImageRecoBinder holds the filter options. FileOptionsFilterBinder adds the source,
 * destination, dataset and overwrite flags. AttributesBinder turns six attribute states into a
 * compact filter string. The nested binders are created by initialisers, so a step that leaves
 * their elements out still gets non-null objects.
 */
namespace BelveNex.Plugins.OCR.Binders.Image
{
    /// <summary>How a file attribute filters: either way, only files that have it, or only files that don't.</summary>
    public enum FileAttributeState
    {
        /// <summary>
        /// Any is 0, which is the default of an unset property, so an attribute that the step
        /// leaves out does not filter.
        /// </summary>
        Any = 0,
        Set = 1,
        Clear = 2
    }

    public class AttributesBinder
    {
        public FileAttributeState ReadOnly { get; set; }
        public FileAttributeState Archive { get; set; }
        public FileAttributeState System { get; set; }
        public FileAttributeState Hidden { get; set; }
        public FileAttributeState Compression { get; set; }
        public FileAttributeState Encryption { get; set; }

        /// <summary>The attributes filtered on, as +R-H; empty when none is.</summary>
        public string AttributeFilter => Flag(ReadOnly, "R") + Flag(Archive, "A") + Flag(System, "S")
            + Flag(Hidden, "H") + Flag(Compression, "C") + Flag(Encryption, "E");

        private static string Flag(FileAttributeState state, string letter)
        {
            // Any adds nothing, Set puts "+" before the letter and Clear puts "-" before it. With
            // ReadOnly Set, Hidden Clear and the rest Any, AttributeFilter is "+R-H". The letters
            // always come in R, A, S, H, C, E order.
            return state == FileAttributeState.Any ? string.Empty : (state == FileAttributeState.Set ? "+" : "-") + letter;
        }
    }

    public class DateTimeBinder
    {
        public string DateTimeExpression { get; set; }
    }

    /// <summary>Which files a step takes: the filter options.</summary>
    public class FileOptionsImageRecoBinder
    {
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public bool ExcludeRegularExpression { get; set; }
        public bool HasIfOlderThan { get; set; }
        public DateTimeBinder IfOlderThan { get; set; } = new DateTimeBinder();
        public bool HasIfNewerThan { get; set; }
        public DateTimeBinder IfNewerThan { get; set; } = new DateTimeBinder();
        public bool IncludeSubFolders { get; set; }
        public AttributesBinder AttributesBinder { get; set; } = new AttributesBinder();
    }

    /// <summary>The settings every file activity shares: source, destination, filter and overwrite options.</summary>
    public class FileOptionsFilterBinder : FileOptionsImageRecoBinder
    {
        public string SourceImage { get; set; }
        /// <summary>
        /// Returns SourceImage unchanged; unlike the numeric R-properties, it does no conversion.
        /// </summary>
        public string RSourceImage => SourceImage;
        public string DestinationImage { get; set; }
        public string RDestinationImage => DestinationImage;
        public string Dataset { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public bool ResetArchiveFlag { get; set; }
        public bool OverwriteIfExist { get; set; }
        public bool OverwriteIfAtDestination { get; set; }
        public bool OverwriteNewer { get; set; }
        public bool OverwriteReadOnly { get; set; }
        public bool OverwriteHidden { get; set; }
    }
}

/*
 * Runs the ConvertActivity step on images drawn into a fresh folder and checks which files it
 * writes, where they go, in what format, and what it records. Each test builds a ConvertBinder
 * whose source and destination are relative to that folder. It runs the step through Steps.Run,
 * then reads the result's Error, Datasets and Log and the files on disk. Options under test are
 * masks, subfolders, overwrite rules, date and attribute filters, and continue-on-error. One test
 * probes the destination-name wildcard resolver directly through a small ImageRuntime subclass.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.Runtime.Activities.Image;
using Xunit;
using static OCR.Tests.Steps;

namespace OCR.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// xUnit creates a new test-class instance for every test, so each test gets its own folder
        /// from NewFolder and no files carry over between tests.
        /// </summary>
        private readonly string dir = NewFolder();

        private ConvertBinder Binder(string source, string destination = "out/*.*", ConvertType type = ConvertType.Png)
        {
            return new ConvertBinder { SourceImage = Path.Combine(dir, source), DestinationImage = Path.Combine(dir, destination), ConvertType = type, Dataset = "ds" };
        }

        /// <summary>
        /// Returns the written files relative to dir/folder, sorted, so tests can compare whole
        /// listings. The prefix cut assumes dir has no trailing separator: with dir "/t/x" and
        /// folder "out", "/t/x/out/sub/b.png" loses 4+3+2 characters and becomes "sub/b.png".
        /// </summary>
        private string[] Written(string folder = "out")
        {
            return Directory.GetFiles(Path.Combine(dir, folder), "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + folder.Length + 2)).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void ConvertsEachImageToTheChosenFormat()
        {
            Draw(Path.Combine(dir, "in/a.png"), 40, 30, Color.Red);
            Draw(Path.Combine(dir, "in/b.png"), 20, 10, Color.Blue);

            // The source "in" is the folder itself, so every image in it is taken. With Jpeg,
            // a.png is written as a.jpeg.
            var result = Run("ConvertActivity", Binder("in", type: ConvertType.Jpeg));

            Assert.Null(result.Error);
            Assert.Equal(new[] { "a.jpeg", "b.jpeg" }, Written());
            // Checks that the conversion changed the encoding but kept the 40x30 pixel size.
            using (var image = Image.FromFile(Path.Combine(dir, "out/a.jpeg")))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
                Assert.Equal(new Size(40, 30), image.Size);
            }
            // JPEG is lossy, so the blue fill is checked by channel range rather than by exact
            // value.
            var pixel = Pixel(Path.Combine(dir, "out/b.jpeg"), 5, 5);
            Assert.True(pixel.B > 200 && pixel.R < 50);
            // One row per converted file, with the destination path in column 1, and one log entry
            // per file.
            Assert.Equal(2, result.Datasets["ds"].Rows.Count);
            Assert.Equal(Path.Combine(dir, "out/a.jpeg"), result.Datasets["ds"].Rows[0][1]);
            Assert.Equal(2, result.Log.Count);
            // A second run with the same binder finds a.jpeg and b.jpeg already present and no
            // overwrite option set, so it fails.
            Assert.Equal(ImageErrors.ErrorFileAlreadyExist, Code(Run("ConvertActivity", Binder("in", type: ConvertType.Jpeg))));
        }

        [Fact]
        public void MasksJoinedByBarAndExcludeMasksChooseTheFiles()
        {
            foreach (var name in new[] { "a.png", "b.PNG", "c.gif", "d.bmp", "skip1.png" })
                Draw(Path.Combine(dir, "in", name), 4, 4, Color.Red);

            // Masks joined by a bar are alternatives, and matching ignores case by default, so
            // b.PNG is taken. d.bmp matches neither mask, and every output gets the .png
            // extension.
            Assert.Null(Run("ConvertActivity", Binder("in/*.png|*.gif", "out/")).Error);
            Assert.Equal(new[] { "a.png", "b.png", "c.png", "skip1.png" }, Written());

            var binder = Binder("in/*.png", "out2/");
            // With MatchCase on, b.PNG no longer matches *.png, and the exclude mask "skip?.*"
            // removes skip1.png, leaving only a.png.
            binder.MatchCase = true;
            binder.ExcludeMask = "skip?.*";
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "a.png" }, Written("out2"));

            binder = Binder("in/*", "out3/");
            // As a regular expression the exclude pattern drops every name starting with a, b or c
            // followed by a dot. The bmp file is still converted to d.png.
            binder.ExcludeMask = @"^[a-c]\.";
            binder.ExcludeRegularExpression = true;
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "d.png", "skip1.png" }, Written("out3"));
        }

        [Fact]
        public void SubfoldersAreTakenAndTheirStructureKeptWhenAsked()
        {
            Draw(Path.Combine(dir, "in/a.png"), 4, 4, Color.Red);
            Draw(Path.Combine(dir, "in/sub/b.png"), 4, 4, Color.Red);

            // Without IncludeSubFolders, only files directly in "in" are taken.
            Assert.Null(Run("ConvertActivity", Binder("in/*.png", "flat/")).Error);
            Assert.Equal(new[] { "a.png" }, Written("flat"));

            var binder = Binder("in/*.png", "kept/");
            // Both flags are needed here: the first reaches in/sub, and the second recreates "sub"
            // under the destination.
            binder.IncludeSubFolders = true;
            binder.PreserveFolderStructure = true;
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "a.png", "sub/b.png" }, Written("kept"));
        }

        /// <summary>
        /// Exposes the protected ResolveFileName for direct testing. ExecuteStep is empty because
        /// no step is run.
        /// </summary>
        private class NameProbe : ImageRuntime
        {
            protected override void ExecuteStep(BelveNex.Plugins.Runtime.ExecuteArgs args) { }
            public string Name(string source, string destination) => ResolveFileName(source, destination);
        }

        /// <summary>
        /// The expected values trace the rule. A star alone with a suffix appends the suffix to the
        /// whole source name, as in "photo.png_copy". Otherwise each leading literal character
        /// replaces the source character at the same position and "?" keeps it. The star then takes
        /// the rest of the source name, so "a?c*.*" gives a, h, c and then "to.png".
        /// </summary>
        [Theory]
        [InlineData("photo.png", "*_copy", "photo.png_copy")]
        [InlineData("photo.png", "new*", "newto.png")]
        [InlineData("photo.png", "x*", "xhoto.png")]
        [InlineData("photo.png", "a?c*.*", "ahcto.png")]
        public void WildcardDestinationNamesAreResolvedFromTheSourceName(string source, string destination, string expected)
        {
            Assert.Equal(expected, new NameProbe().Name(source, destination));
        }

        [Fact]
        public void AnExistingDestinationFailsTheStepOrIsRecordedWhenItContinuesOnError()
        {
            Draw(Path.Combine(dir, "in/a.png"), 4, 4, Color.Red);
            // Puts a blue file at the destination so the test can see later whether it was
            // overwritten.
            Draw(Path.Combine(dir, "out/a.png"), 4, 4, Color.Blue);

            var failed = Run("ConvertActivity", Binder("in"));
            Assert.Equal(ImageErrors.ErrorFileAlreadyExist, Code(failed));
            // A failing step produces no dataset at all.
            Assert.Empty(failed.Datasets);

            // With continueOnError the step succeeds but records the error code in column 2 of the
            // file's row and logs it. The blue destination pixel proves the file was left
            // untouched.
            var continued = Run("ConvertActivity", Binder("in"), continueOnError: true);
            Assert.Null(continued.Error);
            var row = continued.Datasets["ds"].Rows.Single();
            Assert.Equal((int)ImageErrors.ErrorFileAlreadyExist, row[2]);
            Assert.Contains("already exists", continued.Log.Single());
            Assert.Equal(Color.Blue.ToArgb(), Pixel(Path.Combine(dir, "out/a.png"), 1, 1).ToArgb());
        }

        [Fact]
        public void OverwriteOptionsDecideWhetherTheDestinationIsReplaced()
        {
            string source = Draw(Path.Combine(dir, "in/a.png"), 4, 4, Color.Red);
            string destination = Draw(Path.Combine(dir, "out/a.png"), 4, 4, Color.Blue);

            var binder = Binder("in");
            binder.OverwriteIfExist = true;
            // OverwriteNewer refuses to replace a destination newer than the source. Moving the
            // source's write time an hour back and then an hour ahead shows both outcomes; the
            // second run writes red over blue.
            binder.OverwriteNewer = true;
            File.SetLastWriteTime(source, DateTime.Now.AddHours(-1));
            Assert.Equal(ImageErrors.ErrorFileIsNewerThanSource, Code(Run("ConvertActivity", binder)));
            File.SetLastWriteTime(source, DateTime.Now.AddHours(1));
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(Color.Red.ToArgb(), Pixel(destination, 1, 1).ToArgb());

            binder = Binder("in", "other/*.*");
            binder.OverwriteIfExist = true;
            // OverwriteIfAtDestination replaces only files already present. "other/" holds no
            // a.png, so the step fails.
            binder.OverwriteIfAtDestination = true;
            Assert.Equal(ImageErrors.ErrorFileNotExistAtDestination, Code(Run("ConvertActivity", binder)));

            // OverwriteReadOnly lets the step replace a read-only destination, and the replacement
            // no longer carries the ReadOnly attribute.
            File.SetAttributes(destination, FileAttributes.ReadOnly);
            binder = Binder("in");
            binder.OverwriteIfExist = true;
            binder.OverwriteReadOnly = true;
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal((FileAttributes)0, File.GetAttributes(destination) & FileAttributes.ReadOnly);
        }

        [Fact]
        public void DateAndAttributeFiltersChooseTheFiles()
        {
            // old.png is dated 2020 and locked.png is read-only with the current time, so each
            // filter below keeps exactly one file.
            File.SetLastWriteTime(Draw(Path.Combine(dir, "in/old.png"), 4, 4, Color.Red), new DateTime(2020, 1, 1));
            File.SetAttributes(Draw(Path.Combine(dir, "in/locked.png"), 4, 4, Color.Red), FileAttributes.ReadOnly);

            var binder = Binder("in", "older/");
            binder.HasIfOlderThan = true;
            binder.IfOlderThan.DateTimeExpression = "2021-01-01";
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "old.png" }, Written("older"));

            binder = Binder("in", "newer/");
            binder.HasIfNewerThan = true;
            binder.IfNewerThan.DateTimeExpression = "2021-01-01";
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "locked.png" }, Written("newer"));

            binder = Binder("in", "writable/");
            // Clear on ReadOnly selects only files without that attribute, which excludes
            // locked.png.
            binder.AttributesBinder.ReadOnly = FileAttributeState.Clear;
            Assert.Null(Run("ConvertActivity", binder).Error);
            Assert.Equal(new[] { "old.png" }, Written("writable"));
        }

        [Fact]
        public void MissingSourcesAreReported()
        {
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            // An existing folder with no match and a folder that doesn't exist give different
            // error codes.
            Assert.Equal(ImageErrors.NoFileFound, Code(Run("ConvertActivity", Binder("empty/*.png"))));
            Assert.Equal(ImageErrors.ErrorFolderNotExist, Code(Run("ConvertActivity", Binder("missing/*.png"))));
        }
    }
}

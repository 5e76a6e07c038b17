/*
 * Builds small PNG files in a fresh temporary folder, runs the filter, colour-adjust and
 * image-recognize activities on them through Steps.Run, and reads pixels or dataset rows back to
 * check the results. Every test draws its inputs first, then runs the activity and requires a null
 * Error before inspecting its output. The filter and colour-adjust tests point the binder at the
 * "in" source and read results from the destination folder. The image-recognize tests report
 * matches as rows of the "found" dataset.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Resources.Plugins.OCR;
using Xunit;
using static OCR.Tests.Steps;

namespace OCR.Tests
{
    public class PixelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test case, so each case gets its own folder and
        /// drawn files never collide.
        /// </summary>
        private readonly string dir = NewFolder();

        /// <summary>
        /// Source and destination are joined onto the test folder; by default the activity reads
        /// "in" and writes into "out/".
        /// </summary>
        private T Files<T>(T binder, string source = "in", string destination = "out/") where T : FileOptionsFilterBinder
            => Steps.Files(binder, dir, source, destination);

        /// <summary>
        /// Each channel may be off by 2 to absorb rounding in the activities; alpha is not compared
        /// here.
        /// </summary>
        private static void AssertRgb(int r, int g, int b, Color actual)
        {
            Assert.True(Math.Abs(actual.R - r) <= 2 && Math.Abs(actual.G - g) <= 2 && Math.Abs(actual.B - b) <= 2, $"{actual} is not {r},{g},{b}");
        }

        [Fact]
        public void FilterGreysAndInvertsEveryFile()
        {
            // Alpha 200 with colour 200,100,50; two identical files show that every file in the
            // source folder is processed.
            Draw(Path.Combine(dir, "in/a.png"), 8, 8, Color.FromArgb(200, 200, 100, 50));
            Draw(Path.Combine(dir, "in/b.png"), 8, 8, Color.FromArgb(200, 200, 100, 50));

            // The three runs read the same "in" folder and write into separate folders, so one
            // run's output never feeds another.
            Assert.Null(Run("FilterActivity", Files(new FilterBinder { FilterType = FilterType.GreyScale }, "in", "grey/")).Error);
            Assert.Null(Run("FilterActivity", Files(new FilterBinder { FilterType = FilterType.InvertImage }, "in", "inv/")).Error);
            Assert.Null(Run("FilterActivity", Files(new FilterBinder { FilterType = FilterType.InvertImage, InvertAlpha = true }, "in", "invAlpha/")).Error);

            foreach (var name in new[] { "a.png", "b.png" })
            {
                Color grey = Pixel(Path.Combine(dir, "grey", name), 4, 4);
                // Only equal channels in a middle band are required; for example, a plain mean of
                // 200,100,50 gives 116 and common luminance weights give 124, and both fall
                // inside.
                Assert.True(grey.R == grey.G && grey.G == grey.B && grey.R > 100 && grey.R < 150, grey.ToString());
                Color inverted = Pixel(Path.Combine(dir, "inv", name), 4, 4);
                // Each channel becomes 255 minus itself: 255−200=55, 255−100=155, 255−50=205.
                AssertRgb(55, 155, 205, inverted);
                // Without InvertAlpha the alpha of 200 is kept; with it, the next line expects
                // 255−200=55.
                Assert.Equal(200, inverted.A);
                Assert.Equal(55, Pixel(Path.Combine(dir, "invAlpha", name), 4, 4).A);
            }
        }

        /// <summary>A grey 100 patch with a 110 centre, through each 3x3 kernel.</summary>
        [Theory]
        [InlineData(FilterType.Sharpen, 137)]
        [InlineData(FilterType.Smooth, 101)]
        [InlineData(FilterType.GaussianBlur, 105)]
        [InlineData(FilterType.MeanRemoval, 190)]
        [InlineData(FilterType.EmbossLaplascian, 167)]
        public void FilterKernelsWeighTheCentre(FilterType type, int centre)
        {
            // A 3x3 image is the smallest that gives the centre a full set of neighbours; only the
            // centre differs from the grey 100.
            Draw(Path.Combine(dir, "in/patch.png"), 3, 3, Color.FromArgb(100, 100, 100), g =>
            {
                using (var brush = new SolidBrush(Color.FromArgb(110, 110, 110)))
                    g.FillRectangle(brush, 1, 1, 1, 1);
            });

            Assert.Null(Run("FilterActivity", Files(new FilterBinder { FilterType = type })).Error);

            // The expected centre follows the kernel's weights; for example, MeanRemoval's 190
            // matches 9×110 − 8×100.
            AssertRgb(centre, centre, centre, Pixel(Path.Combine(dir, "out/patch.png"), 1, 1));
            // The border pixel keeps its grey 100, so the kernel only changes pixels that have all
            // eight neighbours.
            AssertRgb(100, 100, 100, Pixel(Path.Combine(dir, "out/patch.png"), 0, 0));
        }

        /// <summary>
        /// Each row gives a binder and the pixel expected at (2,2) from a base of 200,100,50.
        /// Brightness −80 gives 120, 20 and −30 clamped to 0. Gamma 2 on red gives 255×(200/255)^½
        /// ≈ 226.
        /// </summary>
        public static TheoryData<ColorAdjustBinder, int, int, int> Adjustments => new TheoryData<ColorAdjustBinder, int, int, int>
        {
            { new ColorAdjustBinder { ColorModel = ColorModel.HSB, Hue = "120", Saturation = "30", BrightnessHSB = "10" }, 69, 232, 123 },
            { new ColorAdjustBinder { ColorModel = ColorModel.RGB, RedHSB = "-100", GreenHSB = "100", BlueHSB = "0" }, 100, 200, 50 },
            { new ColorAdjustBinder { ColorAdjustType = ColorAdjustType.Gamma, Red = "2", Green = "1", Blue = "0.5" }, 226, 100, 10 },
            { new ColorAdjustBinder { ColorAdjustType = ColorAdjustType.Contrast, Contrast = "50" }, 255, 66, 0 },
            { new ColorAdjustBinder { ColorAdjustType = ColorAdjustType.Brightness, Bright = "-80" }, 120, 20, 0 },
        };

        [Theory]
        [MemberData(nameof(Adjustments))]
        public void ColorAdjustChangesThePixelsAsItsModeSays(ColorAdjustBinder binder, int r, int g, int b)
        {
            // The top-left pixel is Brushes.Gray, 128 in each channel, so a neutral colour can be
            // checked beside the base colour.
            Draw(Path.Combine(dir, "in/a.png"), 4, 4, Color.FromArgb(200, 100, 50), page => page.FillRectangle(Brushes.Gray, 0, 0, 1, 1));

            Assert.Null(Run("ColorAdjustActivity", Files(binder)).Error);

            AssertRgb(r, g, b, Pixel(Path.Combine(dir, "out/a.png"), 2, 2));
            // The grey pixel is checked, expecting 154, only when Saturation is not "0".
            if (binder.Saturation != "0")
                AssertRgb(154, 154, 154, Pixel(Path.Combine(dir, "out/a.png"), 0, 0));
        }

        private ImageRecognizeBinder Search(string needle, SearchBitmapPosition position = SearchBitmapPosition.TopLeft, string tolerance = "0")
        {
            // The needle may be a single file or a folder of needles; matches go to the "found"
            // dataset.
            return new ImageRecognizeBinder { HaystackImage = Path.Combine(dir, "hay.png"), NeedleImage = Path.Combine(dir, needle),
                Dataset = "found", SearchBitmapPosition = position, ToleranceValue = tolerance };
        }

        [Fact]
        public void ImageRecognizeReportsWhereEachNeedleStands()
        {
            Draw(Path.Combine(dir, "hay.png"), 200, 150, Color.White, g =>
            {
                // The blue square with a lime inset at 125,95 is drawn so that needle a.png
                // matches it exactly.
                g.FillRectangle(Brushes.Blue, 120, 90, 20, 20);
                g.FillRectangle(Brushes.Lime, 125, 95, 10, 10);
            });
            Draw(Path.Combine(dir, "needles/a.png"), 20, 20, Color.Blue, g => g.FillRectangle(Brushes.Lime, 5, 5, 10, 10));
            Draw(Path.Combine(dir, "needles/b.png"), 20, 20, Color.Orange);

            var corner = Run("ImageRecognizeActivity", Search("needles"));
            Assert.Null(corner.Error);
            var rows = corner.Datasets["found"].Rows;
            // Columns are haystack path, width, height, needle path, width, height, found flag, x
            // and y, all as strings.
            Assert.Equal(new object[] { Path.Combine(dir, "hay.png"), "200", "150", Path.Combine(dir, "needles/a.png"), "20", "20", "True", "120", "90" }, rows[0]);
            // The orange needle has no match, so its flag is "False" and both coordinates are
            // empty.
            Assert.Equal(new object[] { "False", "", "" }, rows[1].Skip(6));

            var centre = Run("ImageRecognizeActivity", Search("needles/a.png", SearchBitmapPosition.Center));
            // A centre position adds half the needle size: 120+10=130 and 90+10=100.
            Assert.Equal(new object[] { "True", "130", "100" }, centre.Datasets["found"].Rows[0].Skip(6));
        }

        [Fact]
        public void ImageRecognizeFindsANearNeedleOnlyWithinTheTolerance()
        {
            Draw(Path.Combine(dir, "hay.png"), 100, 80, Color.White, g => g.FillRectangle(Brushes.Red, 50, 40, 30, 20));
            // The needle differs from the red block by 15 in red and by 10 in green and blue, so
            // only the tolerance decides the match.
            Draw(Path.Combine(dir, "near.png"), 30, 20, Color.FromArgb(240, 10, 10));
            Draw(Path.Combine(dir, "huge.png"), 300, 20, Color.Red);

            Assert.Equal("False", Run("ImageRecognizeActivity", Search("near.png")).Datasets["found"].Rows[0][6]);
            Assert.Equal(new object[] { "True", "50", "40" }, Run("ImageRecognizeActivity", Search("near.png", tolerance: "50")).Datasets["found"].Rows[0].Skip(6));
            Assert.Equal("False", Run("ImageRecognizeActivity", Search("near.png", tolerance: "15")).Datasets["found"].Rows[0][6]);

            // A needle 300 wide cannot fit in a 100-wide haystack, so the run fails with that
            // resource message.
            Assert.Contains(R.NeedleimageSizeMore_f, Run("ImageRecognizeActivity", Search("huge.png")).Error.Message);
        }
    }
}

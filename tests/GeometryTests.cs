/*
 * Exercises the flip, rotate, deskew, crop, resize, merge and insert steps on small drawn images,
 * checking output sizes and sampled pixel colours. Most tests draw a 60x40 sample with coloured
 * halves and a marked corner so each transform's effect shows at known coordinates. The Files
 * helper points each step's binder at a source and destination under the test folder. Failures are
 * checked two ways: as the step error, or, with continueOnError, as the code and message in
 * columns 2 and 3 of the dataset row. The last test calls InsertRuntime directly so it can raise
 * the abort flag while the step runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.Image;
using BelveNex.Plugins.OCR.ImageClient;
using BelveNex.Plugins.OCR.Runtime.Activities.Image;
using BelveNex.Plugins.Runtime;
using BelveNex.Resources.Plugins.OCR;
using Xunit;
using static OCR.Tests.Steps;

namespace OCR.Tests
{
    public class GeometryTests
    {
        private readonly string dir = NewFolder();

        /// <summary>60x40: left half red, right half blue, a lime 10x10 square in the top-left corner.</summary>
        private string Sample(string name = "in/p.png")
        {
            return Draw(Path.Combine(dir, name), 60, 40, Color.Red, g =>
            {
                g.FillRectangle(Brushes.Blue, 30, 0, 30, 40);
                g.FillRectangle(Brushes.Lime, 0, 0, 10, 10);
            });
        }

        /// <summary>
        /// Forwards to Steps.Files with this test's folder, so callers pass only relative source
        /// and destination paths.
        /// </summary>
        private T Files<T>(T binder, string source = "in", string destination = "out/") where T : FileOptionsFilterBinder
            => Steps.Files(binder, dir, source, destination);

        /// <summary>
        /// Each channel may differ by up to 39. This absorbs JPEG loss, resampling and
        /// anti-aliasing at edges.
        /// </summary>
        private static void AssertColor(Color expected, string path, int x, int y)
        {
            Color actual = Pixel(path, x, y);
            Assert.True(Math.Abs(actual.R - expected.R) < 40 && Math.Abs(actual.G - expected.G) < 40 && Math.Abs(actual.B - expected.B) < 40,
                $"{actual} at {x},{y} is not {expected}");
        }

        private static Size SizeOf(string path)
        {
            using (var image = Image.FromFile(path))
                return image.Size;
        }

        [Fact]
        public void FlipMirrorsEveryFile()
        {
            Sample("in/a.png");
            Sample("in/b.png");

            // Each flip runs over both files into its own folder. The loop below then checks every
            // output.
            Assert.Null(Run("FlipActivity", Files(new FlipBinder { FlipType = FlipType.Horizontal }, "in", "h/")).Error);
            Assert.Null(Run("FlipActivity", Files(new FlipBinder { FlipType = FlipType.Vertical }, "in", "v/")).Error);

            foreach (var name in new[] { "a.png", "b.png" })
            {
                // A horizontal flip moves the lime corner to the top right and the red half to the
                // right. A vertical flip moves the lime to the bottom left, so the top-left pixel
                // becomes red.
                AssertColor(Color.Lime, Path.Combine(dir, "h", name), 55, 5);
                AssertColor(Color.Red, Path.Combine(dir, "h", name), 45, 20);
                AssertColor(Color.Lime, Path.Combine(dir, "v", name), 5, 35);
                AssertColor(Color.Red, Path.Combine(dir, "v", name), 5, 5);
            }
        }

        /// <summary>
        /// The width and height swap for quarter turns. The lime corner at 0,0 ends top-right after
        /// 90 degrees, bottom-right after 180 and bottom-left after 270, which is a clockwise turn.
        /// </summary>
        [Theory]
        [InlineData(RotateType.Ninety, 40, 60, 35, 5)]
        [InlineData(RotateType.OneEighAdd, 60, 40, 55, 35)]
        [InlineData(RotateType.TwoSeveAdd, 40, 60, 5, 55)]
        public void RotateTurnsClockwiseByTheChosenQuarter(RotateType type, int width, int height, int limeX, int limeY)
        {
            Sample();
            Assert.Null(Run("RotateActivity", Files(new RotateBinder { RotateType = type }, "in", "out/")).Error);

            string result = Path.Combine(dir, "out/p.png");
            Assert.Equal(new Size(width, height), SizeOf(result));
            AssertColor(Color.Lime, result, limeX, limeY);
        }

        [Fact]
        public void RotateByACustomAngleGrowsTheCanvas()
        {
            Sample();
            Assert.Null(Run("RotateActivity", Files(new RotateBinder { RotateType = RotateType.Dynamic, CustomDegree = "30" }, "in", "out/")).Error);

            string result = Path.Combine(dir, "out/p.png");
            // The canvas is the rotated image's bounding box. It is 60·cos30 + 40·sin30 ≈ 51.96 +
            // 20 → 72 wide and 60·sin30 + 40·cos30 = 30 + 34.64 → 65 high. The corner outside the
            // rotated image is fully transparent.
            Assert.Equal(new Size(72, 65), SizeOf(result));
            AssertColor(Color.Red, result, 30, 25);
            Assert.Equal(0, Pixel(result, 1, 1).A);
        }

        private static int FirstDarkRow(string path, int x)
        {
            using (var bitmap = new Bitmap(path))
                return Enumerable.Range(0, bitmap.Height).First(y => bitmap.GetPixel(x, y).R < 128);
        }

        [Fact]
        public void DeskewLevelsAPageDrawnAtAnAngle()
        {
            string page = Draw(Path.Combine(dir, "in/page.png"), 800, 600, Color.White, g =>
            {
                // Rotates the drawing 5 degrees about the page centre, so eight lines of text sit
                // at a known skew.
                g.TranslateTransform(400, 300);
                g.RotateTransform(5);
                using (var font = new Font("DejaVu Sans", 16))
                    for (int line = 0; line < 8; line++)
                        g.DrawString("The quick brown fox jumps over the lazy dog", font, Brushes.Black, -300, -200 + line * 40);
            });
            // Checks first that Deskew measures about 5 degrees on the skewed page. The angle test
            // after the step is then meaningful.
            using (var skewed = new Bitmap(page))
                Assert.InRange(new Deskew(skewed).GetSkewAngle(), 4.5, 5.5);

            Assert.Null(Run("RotateActivity", Files(new RotateBinder { RotateType = RotateType.DeSkew }, "in", "out/")).Error);

            string result = Path.Combine(dir, "out/page.png");
            // Deskewing keeps the 800x600 size, leaves the measured angle within half a degree of
            // zero, and the uncovered corner reads as white.
            Assert.Equal(new Size(800, 600), SizeOf(result));
            using (var level = new Bitmap(result))
                Assert.InRange(new Deskew(level).GetSkewAngle(), -0.5, 0.5);
            AssertColor(Color.White, result, 1, 1);
        }

        [Fact]
        public void CropKeepsTheRectangle()
        {
            Sample();
            // The 10x20 rectangle from x 25 to 34 straddles the red/blue boundary at x 30. Its x 2
            // is source 27 (red) and x 7 is source 32 (blue).
            var binder = Files(new CropBinder { Left = "25", Top = "5", Width = "10", Hight = "20" }, "in", "out/");
            Assert.Null(Run("CropActivity", binder).Error);

            string result = Path.Combine(dir, "out/p.png");
            Assert.Equal(new Size(10, 20), SizeOf(result));
            AssertColor(Color.Red, result, 2, 10);
            AssertColor(Color.Blue, result, 7, 10);

            // Left 50 plus width 30 runs past the 60-pixel width, so the file's row records
            // InvalidImage instead.
            var outside = Files(new CropBinder { Left = "50", Top = "5", Width = "30", Hight = "20", Dataset = "d" }, "in", "outside/");
            Assert.Equal((int)ImageErrors.InvalidImage, Run("CropActivity", outside, continueOnError: true).Datasets["d"].Rows.Single()[2]);
        }

        [Fact]
        public void ResizeByResolutionAndByPercent()
        {
            Sample();
            // A destination mask "*.jpg" changes the extension. At 120 wide, x 100 maps back to
            // about x 50 of the source, which is in the blue half.
            Assert.Null(Run("ResizeActivity", Files(new ResizeBinder { ResizeType = ResizeType.ByResolution, Width = "120", Hight = "20" }, "in", "res/*.jpg")).Error);
            Assert.Equal(new Size(120, 20), SizeOf(Path.Combine(dir, "res/p.jpg")));
            AssertColor(Color.Blue, Path.Combine(dir, "res/p.jpg"), 100, 10);

            Assert.Null(Run("ResizeActivity", Files(new ResizeBinder { ResizeType = ResizeType.ByPercent, Percentage = "50" }, "in", "pct/")).Error);
            // 50 percent of 60x40 is 30x20. With a plain folder destination the file keeps its
            // .png name.
            Assert.Equal(new Size(30, 20), SizeOf(Path.Combine(dir, "pct/p.png")));
        }

        [Fact]
        public void ResizeByDiskSpaceShrinksUntilTheFileFits()
        {
            // A fixed seed fills 2x2 blocks with random colours, giving a PNG that compresses
            // poorly and exceeds 60 KB.
            var random = new Random(1);
            string noise = Draw(Path.Combine(dir, "in/noise.png"), 400, 400, Color.White, g =>
            {
                for (int x = 0; x < 400; x += 2)
                    for (int y = 0; y < 400; y += 2)
                        using (var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256))))
                            g.FillRectangle(brush, x, y, 2, 2);
            });
            Assert.True(new FileInfo(noise).Length > 60 * 1024);

            // DiskSize is in kilobytes. The step shrinks the image until the file is at most 40
            // KB, so the width drops below 400.
            Assert.Null(Run("ResizeActivity", Files(new ResizeBinder { ResizeType = ResizeType.ByDiskSpace, DiskSize = "40" }, "in", "disk/")).Error);
            string result = Path.Combine(dir, "disk/noise.png");
            Assert.InRange(new FileInfo(result).Length, 1, 40 * 1024);
            Assert.True(SizeOf(result).Width < 400);

            // A 1000 KB target exceeds the file's size. The step fails with the Filesizegreater
            // message, or records the code and message as columns 2 and 3 with continueOnError.
            var tooLarge = Files(new ResizeBinder { ResizeType = ResizeType.ByDiskSpace, DiskSize = "1000", Dataset = "d" }, "in", "large/");
            Assert.Contains(R.Filesizegreater, Run("ResizeActivity", tooLarge).Error.Message);
            var row = Run("ResizeActivity", tooLarge, continueOnError: true).Datasets["d"].Rows.Single();
            Assert.Equal(new object[] { (int)ImageErrors.Filesizegreater, R.Filesizegreater }, row.Skip(2));
        }

        [Fact]
        public void MergePutsTheSecondImageBesideOrBelow()
        {
            Sample();
            string second = Draw(Path.Combine(dir, "second.png"), 20, 50, Color.Yellow);

            // Side by side, the widths add (60+20) and the height is the larger one (50). Yellow
            // at 70,45 lies inside the second image.
            Assert.Null(Run("MergeActivity", Files(new MergeBinder { MergeType = FlipType.Horizontal, SourceImage2 = second }, "in", "h/")).Error);
            string h = Path.Combine(dir, "h/p.png");
            Assert.Equal(new Size(80, 50), SizeOf(h));
            AssertColor(Color.Lime, h, 5, 5);
            AssertColor(Color.Yellow, h, 70, 45);

            // Stacked, the height is 40+50 and the width is the larger, 60. Yellow at 10,85 is y
            // 45 of the second image.
            Assert.Null(Run("MergeActivity", Files(new MergeBinder { MergeType = FlipType.Vertical, SourceImage2 = second }, "in", "v/")).Error);
            string v = Path.Combine(dir, "v/p.png");
            Assert.Equal(new Size(60, 90), SizeOf(v));
            AssertColor(Color.Blue, v, 50, 30);
            AssertColor(Color.Yellow, v, 10, 85);

            // A text file named .png cannot be read as an image. Its row carries a nonzero code
            // and a message, while the row for p.png has neither; the expected order puts the bad
            // file first.
            File.WriteAllText(Path.Combine(dir, "in/bad.png"), "not an image");
            var rows = Run("MergeActivity", Files(new MergeBinder { SourceImage2 = second, Dataset = "d" }, "in", "bad/"), continueOnError: true).Datasets["d"].Rows;
            Assert.Equal(new[] { true, false }, rows.Select(r => (int)r[2] != 0 && r[3] != null));
        }

        /// <summary>
        /// Page 100x80 with a 10x10 overlay. FreeSpace uses Left/Top directly. The corner positions
        /// inset by the pads, for example right 100−10−7 = 83 and bottom 80−10−3 = 67. Center adds
        /// the pads to the centred spot: (100−10)/2+7 = 52 and (80−10)/2+3 = 38.
        /// </summary>
        [Theory]
        [InlineData(OverlayImagePosition.FreeSpace, 50, 20)]
        [InlineData(OverlayImagePosition.TopLeft, 7, 3)]
        [InlineData(OverlayImagePosition.TopRight, 83, 3)]
        [InlineData(OverlayImagePosition.BottomLeft, 7, 67)]
        [InlineData(OverlayImagePosition.BottomRight, 83, 67)]
        [InlineData(OverlayImagePosition.Center, 52, 38)]
        public void InsertPlacesTheOverlayImage(OverlayImagePosition position, int left, int top)
        {
            Draw(Path.Combine(dir, "in/page.png"), 100, 80, Color.White);
            string overlay = Draw(Path.Combine(dir, "overlay.png"), 10, 10, Color.Blue);
            var binder = Files(new InsertBinder { InsertType = InsertType.Image, OverlayImage = overlay, OverlayImagePosition = position,
                Left = "50", Top = "20", LeftPad = "7", TopPad = "3" }, "in", "out/");

            Assert.Null(Run("InsertActivity", binder).Error);

            string result = Path.Combine(dir, "out/page.png");
            // Blue at both corners and white just outside them pin the overlay's exact position
            // and 10x10 size.
            AssertColor(Color.Blue, result, left, top);
            AssertColor(Color.Blue, result, left + 9, top + 9);
            AssertColor(Color.White, result, left - 1, top - 1);
            AssertColor(Color.White, result, left + 10, top + 10);
        }

        [Fact]
        public void InsertDrawsTextAndRefusesAnOverlayLargerThanTheSource()
        {
            Draw(Path.Combine(dir, "in/page.png"), 200, 60, Color.White);
            var binder = Files(new InsertBinder { InsertType = InsertType.String, OverlayString = "HELLO", Color = "#0000FF", Size = "24",
                MyFontStyle = FontStyle.Bold, OverlayImagePosition = OverlayImagePosition.TopLeft }, "in", "out/");
            Assert.Null(Run("InsertActivity", binder).Error);
            using (var result = new Bitmap(Path.Combine(dir, "out/page.png")))
            {
                // Counts strongly blue pixels to confirm text was drawn in the given colour. The
                // white pixel at 150,50 shows the text stayed near the top-left.
                var inked = Enumerable.Range(0, 200).SelectMany(x => Enumerable.Range(0, 60).Select(y => result.GetPixel(x, y)))
                    .Where(c => c.B > 200 && c.R < 60).Count();
                Assert.InRange(inked, 150, 3000);
                Assert.True(result.GetPixel(150, 50).R > 200);
            }

            // A 300-wide overlay is wider than the 200-wide page. The step refuses it with a
            // message naming both paths and writes no output.
            string large = Draw(Path.Combine(dir, "large.png"), 300, 10, Color.Blue);
            var refused = Run("InsertActivity", Files(new InsertBinder { InsertType = InsertType.Image, OverlayImage = large }, "in", "refused/"));
            string message = string.Format(R.OverlayimageGreater, large, Path.Combine(dir, "in/page.png"));
            Assert.Contains(message, refused.Error.Message);
            Assert.False(File.Exists(Path.Combine(dir, "refused/page.png")));

            // The positional true is continueOnError, so the refusal is recorded as code and
            // message in the row.
            var recorded = Run("InsertActivity", Files(new InsertBinder { InsertType = InsertType.Image, OverlayImage = large, Dataset = "d" }, "in", "recorded/"), true);
            Assert.Equal(new object[] { (int)ImageErrors.OverlayImageGreater, message }, recorded.Datasets["d"].Rows.Single().Skip(2));
        }

        [Fact]
        public async Task AbortingWhileTheOverlayIsMadeAbortsTheStep()
        {
            // A 3000x3000 page makes the step slow enough to be caught mid-run.
            Draw(Path.Combine(dir, "in/page.png"), 3000, 3000, Color.White);
            string overlay = Draw(Path.Combine(dir, "overlay.png"), 10, 10, Color.Blue);
            var runtime = new InsertRuntime();
            var binder = Files(new InsertBinder { InsertType = InsertType.Image, OverlayImage = overlay }, "in", "out/");

            // The runtime is created here rather than through Steps.Run, so the test can read its
            // Progress and set IsTaskAborting while Run works on another thread.
            var step = Task.Run(() => runtime.Run(new ExecuteArgs { Binder = binder }));
            // Waits up to 10 seconds for progress past 55 before aborting. The step must then end
            // with AmAbortException as its error.
            Assert.True(SpinWait.SpinUntil(() => runtime.Progress > 55, 10000));
            runtime.IsTaskAborting = true;

            Assert.IsType<AmAbortException>((await step).Error);
        }
    }
}

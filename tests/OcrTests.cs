/*
 * Runs the text-reading steps (GetText, GetLines, GetWords) on pages drawn with known text and
 * positions, and checks the text, page numbers, boxes and error codes they return. Page draws the
 * lines, and Png or Tiff saves them. Tiff writes a multi-page file by hand because, as its summary
 * notes, libgdiplus cannot. The last test forces the AVX check through an imported native hook. It
 * shows the Tesseract engine is refused without AVX while the default engine still reads.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BelveNex.Plugins.OCR.Actions;
using BelveNex.Plugins.OCR.Binders.OCR;
using BelveNex.Plugins.OCR.Core;
using BelveNex.Plugins.OCR.Utilities;
using BelveNex.Resources.Plugins.OCR;
using Xunit;
using static OCR.Tests.Steps;

namespace OCR.Tests
{
    public class OcrTests
    {
        private readonly string dir = NewFolder();

        /// <summary>
        /// Lets the test force the answer the AVX check gives.
        /// </summary>
        [DllImport("libkernel32.so")]
        private static extern void SetAvxAnswerForTest(int answer);

        /// <summary>Black 24pt lines on white, 60 pixels apart from 30,30.</summary>
        private static Bitmap Page(params string[] lines)
        {
            // The height leaves room for every line. Line i is drawn at y = 30 + 60·i, so two
            // lines give a 190-pixel page with text at y 30 and 90.
            var page = new Bitmap(700, 70 + lines.Length * 60);
            using (var g = Graphics.FromImage(page))
            using (var font = new Font("DejaVu Sans", 24))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], font, Brushes.Black, 30, 30 + i * 60);
            }
            return page;
        }

        private string Png(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            using (var page = Page(lines))
                page.Save(path);
            return path;
        }

        /// <summary>An uncompressed 8-bit grey TIFF with one page (IFD) a bitmap: libgdiplus writes no multi-page TIFF.</summary>
        private string Tiff(string name, params Bitmap[] pages)
        {
            string path = Path.Combine(dir, name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // The header is followed by the offset of the first page's entry table. That
                // offset is 8, right after these eight bytes.
                w.Write(new byte[] { 0x49, 0x49, 42, 0 });
                w.Write(8);
                for (int index = 0; index < pages.Length; index++)
                {
                    Bitmap page = pages[index];
                    // Pixel data follows the entry table: a 2-byte entry count, nine 12-byte
                    // entries and a 4-byte next-table offset. For the first page, 8 + 2 + 108 + 4
                    // = 122.
                    long data = w.BaseStream.Position + 2 + 9 * 12 + 4;
                    ushort[][] tags = { new ushort[] { 256, 4 }, new ushort[] { 257, 4 }, new ushort[] { 258, 3 }, new ushort[] { 259, 3 }, new ushort[] { 262, 3 },
                        new ushort[] { 273, 4 }, new ushort[] { 277, 3 }, new ushort[] { 278, 4 }, new ushort[] { 279, 4 } };
                    // Values pair up with the tags by index. They include the width, height, the
                    // data offset computed above, the height again and width·height, which is the
                    // byte count of one byte per pixel.
                    int[] values = { page.Width, page.Height, 8, 1, 1, (int)data, 1, page.Height, page.Width * page.Height };
                    w.Write((ushort)tags.Length);
                    for (int t = 0; t < tags.Length; t++)
                    {
                        w.Write(tags[t][0]);
                        w.Write(tags[t][1]);
                        // Each entry is a tag, a type, a count of 1 and the value.
                        w.Write(1);
                        w.Write(values[t]);
                    }
                    // The next page's table begins right after this page's pixels. The last page
                    // writes 0 to end the chain.
                    w.Write(index == pages.Length - 1 ? 0 : (int)(data + page.Width * page.Height));
                    for (int y = 0; y < page.Height; y++)
                        for (int x = 0; x < page.Width; x++)
                            w.Write((byte)page.GetPixel(x, y).R);
                }
            }
            return path;
        }

        [Fact]
        public void GetTextReadsTheChosenPages()
        {
            string tiff = Tiff("two.tif", Page("Hello World from page one"), Page("This is page two"));

            // Page "2" reads only the second page.
            var second = Run("GetTextActivity", new GetTextBinder { Image = tiff, Page = "2", ResultVariable = "text" });
            Assert.Null(second.Error);
            Assert.Equal("This is page two", second.Variables["text"]);

            // AllPage ignores the empty Page string and joins page texts with Environment.NewLine.
            // The range "1-2" must give the same text.
            var all = Run("GetTextActivity", new GetTextBinder { Image = tiff, AllPage = true, Page = "", ResultVariable = "text" });
            Assert.Equal("Hello World from page one" + Environment.NewLine + "This is page two", all.Variables["text"]);
            Assert.Equal(all.Variables["text"], Run("GetTextActivity", new GetTextBinder { Image = tiff, Page = "1-2", ResultVariable = "text" }).Variables["text"]);

            // A list naming a page the file lacks fails the step instead of skipping it.
            Assert.Contains("no page 3", Run("GetTextActivity", new GetTextBinder { Image = tiff, Page = "2,3", ResultVariable = "text" }).Error.Message);
        }

        [Fact]
        public void PageListsNameEachPageInOrder()
        {
            // Ranges expand inclusively and surrounding spaces are trimmed.
            Assert.Equal(new[] { 1, 3, 5, 6, 7 }, OCRClient.ParsePages("1,3,5-7"));
            Assert.Equal(new[] { 4 }, OCRClient.ParsePages(" 4 "));
        }

        [Fact]
        public void GetLinesGivesEachLineWithItsPageAndBox()
        {
            string png = Png("page.png", "Hello World from page one", "Invoice number 12345");

            var result = Run("GetLinesActivity", new GetLinesBinder { Image = png, AllPage = true, Page = null, ResultDataset = "lines" });

            Assert.Null(result.Error);
            var rows = result.Datasets["lines"].Rows;
            // Column 0 is the text and column 1 the page number. The second line was drawn at
            // 30,90, so columns 2 and 3 must fall near those values.
            Assert.Equal(new[] { "Hello World from page one", "Invoice number 12345" }, rows.Select(r => (string)r[0]));
            Assert.Equal(new object[] { 1, 1 }, rows.Select(r => r[1]));
            Assert.InRange((int)rows[1][2], 28, 40);
            Assert.InRange((int)rows[1][3], 86, 100);
            Assert.InRange((int)rows[1][4], 250, 400);
        }

        [Fact]
        public void WordsOfAScaledRegionAreBoxedInThePagesOwnCoordinates()
        {
            string png = Png("page.png", "Hello World from page one", "Invoice number 12345");
            // The first line has five words, so the second line's words start at row index 5 of
            // the whole-page result.
            var whole = Run("GetWordsActivity", new GetWordsBinder { Image = png, AllPage = true, Page = " ", ResultDataset = "words" }).Datasets["words"].Rows;

            // The region covers the second line and is scaled to 200 percent before reading. The
            // word boxes must still come back in page pixels, within 3 of the whole-page boxes.
            var region = Run("GetWordsActivity", new GetWordsBinder { Image = png, ResultDataset = "words", ImageScale = "200",
                Left = "20", Top = "80", Width = "400", Height = "50" }).Datasets["words"].Rows;

            Assert.Equal(new[] { "Invoice", "number", "12345" }, region.Select(r => (string)r[0]));
            for (int i = 0; i < 3; i++)
                for (int c = 2; c < 6; c++)
                    Assert.InRange((int)region[i][c], (int)whole[i + 5][c] - 3, (int)whole[i + 5][c] + 3);
        }

        [Fact]
        public void FilterKeepsTheWordsThatContainItAsMatchCaseSays()
        {
            string png = Png("page.png", "Invoice number 12345");
            // The filter keeps words containing "in". Ignoring case, "Invoice" matches; with
            // MatchCase, no word contains lowercase "in".
            Func<bool, object[]> words = matchCase => Run("GetWordsActivity", new GetWordsBinder { Image = png, ResultDataset = "words",
                Filter = "in", MatchCase = matchCase }).Datasets["words"].Rows.Select(r => r[0]).ToArray();

            Assert.Equal(new object[] { "Invoice" }, words(false));
            Assert.Empty(words(true));
        }

        [Fact]
        public void GetTextInvertsAndKeepsSpacingWhenAsked()
        {
            string inverse = Path.Combine(dir, "inverse.png");
            // Makes a white-on-black page. InvertImage must turn it back so the text reads
            // correctly.
            using (var page = Page("White on black"))
            using (var whiteOnBlack = BelveNex.Plugins.OCR.ImageClient.ImageClient.Invert(page, false))
                whiteOnBlack.Save(inverse);
            Assert.Equal("White on black", Run("GetTextActivity", new GetTextBinder { Image = inverse, InvertImage = true, ResultVariable = "t" }).Variables["t"]);

            string gap = Png("gap.png", "Name                    Value");
            // By default a run of spaces comes back as one. ExactCopy keeps the gap as at least
            // three spaces.
            Assert.Equal("Name Value", Run("GetTextActivity", new GetTextBinder { Image = gap, ResultVariable = "t" }).Variables["t"]);
            Assert.Matches("^Name {3,}Value$", (string)Run("GetTextActivity", new GetTextBinder { Image = gap, ExactCopy = true, ResultVariable = "t" }).Variables["t"]);
        }

        [Fact]
        public void WrongSettingsAreRefused()
        {
            string png = Png("page.png", "Hello");
            Assert.Equal(OCRErrors.ImageNotExist, Code(Run("GetTextActivity", new GetTextBinder { Image = Path.Combine(dir, "none.png"), ResultVariable = "t" })));
            // A blank Page without AllPage is refused, although GetWords above accepts it when
            // AllPage is set. A region of zero width is refused as incorrect.
            Assert.Equal(OCRErrors.InvalidArguments, Code(Run("GetTextActivity", new GetTextBinder { Image = png, Page = " ", ResultVariable = "t" })));
            Assert.Equal(OCRErrors.IncorrectRegion, Code(Run("GetLinesActivity", new GetLinesBinder { Image = png, ResultDataset = "d",
                Left = "0", Top = "0", Width = "0", Height = "10" })));
        }

        [Fact]
        public void TheTesseractEngineNeedsAvxWhereTheDefaultEngineDoesNot()
        {
            string png = Png("page.png", "Hello World");
            Func<OcrEngineType, BelveNex.Plugins.Runtime.StepResult> read = engine => Run("GetTextActivity", new GetTextBinder { Image = png,
                OcrEngineType = engine, PageSegMode = PageSegMode.SingleLine, ResultVariable = "t" });
            // The finally block passes -1 to the hook even when an assertion throws, so the forced
            // answer doesn't outlast the test.
            try
            {
                SetAvxAnswerForTest(0);
                Assert.False(OCRUtility.IsAvxSupported());
                // With AVX reported missing, the Tesseract engine fails with the AVX message while
                // the default engine still reads the line.
                Assert.Equal(R.ErrorTessAvxNotSupported, read(OcrEngineType.TesseractEngine).Error.Message);
                Assert.Equal("Hello World", read(OcrEngineType.DefaultEngine).Variables["t"]);

                SetAvxAnswerForTest(1);
                Assert.True(OCRUtility.IsAvxSupported());
                Assert.Equal("Hello World", read(OcrEngineType.TesseractEngine).Variables["t"]);
            }
            finally
            {
                SetAvxAnswerForTest(-1);
            }
        }
    }
}

/*
 * Each public read first resolves its pages: a single page, a list parsed by ParsePages, or every
 * frame. It then passes them to Text or Rectangles, which call Read once per page, each time
 * running tesseract through RunTesseract on a temporary PNG. The decoded image stays open in a
 * field between calls, so later reads of the same path reuse it until Dispose or a different path
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using BelveNex.Plugins.OCR.Constructs;
using BelveNex.Plugins.Types;

namespace BelveNex.Plugins.OCR.Core
{
    /// <summary>
    /// The default engine's client. That engine's own SDK can't be had here, so the page is read by Debian's
    /// tesseract program: each page is cut to the region, scaled and inverted as the configuration says, then read,
    /// and tesseract's TSV output gives the lines (level 4) and words (level 5) with their boxes.
    /// </summary>
    public class OCRClient : IOCRClient
    {
        private const int LineLevel = 4, WordLevel = 5;
        /// <summary>
        /// Only one image is held at a time; openPath records which file it came from.
        /// </summary>
        private readonly OCRConfigConstruct config;
        private Image image;
        private string openPath;

        public OCRClient(OCRConfigConstruct config)
        {
            this.config = config;
        }

        public string GetSinglePageText(string imagePath, int page, Rectangle region) => Text(imagePath, new[] { page }, region);

        public string GetSpecifiedPagesText(string imagePath, string pages, Rectangle region) => Text(imagePath, ParsePages(pages), region);

        /// <summary>
        /// AllPages opens the image to count its frames, so that image stays cached for the page
        /// reads that follow.
        /// </summary>
        public string GetAllPagesText(string imagePath, Rectangle region) => Text(imagePath, AllPages(imagePath), region);

        public DataSet GetSinglePageLineRectangles(string imagePath, int page, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, new[] { page }, region, LineLevel, filter, matchCase);

        public DataSet GetSpecifiedPagesLineRectangles(string imagePath, string pages, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, ParsePages(pages), region, LineLevel, filter, matchCase);

        public DataSet GetAllPagesLineRectangles(string imagePath, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, AllPages(imagePath), region, LineLevel, filter, matchCase);

        public DataSet GetSinglePageWordRectangles(string imagePath, int page, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, new[] { page }, region, WordLevel, filter, matchCase);

        public DataSet GetSpecifiedPagesWordRectangles(string imagePath, string pages, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, ParsePages(pages), region, WordLevel, filter, matchCase);

        public DataSet GetAllPagesWordRectangles(string imagePath, Rectangle region, string filter, bool matchCase)
            => Rectangles(imagePath, AllPages(imagePath), region, WordLevel, filter, matchCase);

        /// <summary>
        /// Can be called more than once, and Open calls it to drop the previous image. The client
        /// stays usable afterwards because the next Open reopens the file.
        /// </summary>
        public void Dispose()
        {
            image?.Dispose();
            image = null;
        }

        /// <summary>What the engine's command line adds to the languages and spacing.</summary>
        protected virtual string EngineArguments => string.Empty;

        /// <summary>Opens the image, unless it is open already.</summary>
        protected Image Open(string imagePath)
        {
            // Paths are compared as plain strings, so the same file reached through a different
            // path string is opened again.
            if (image == null || openPath != imagePath)
            {
                Dispose();
                image = Image.FromFile(imagePath);
                openPath = imagePath;
            }
            return image;
        }

        /// <summary>The pages a list such as "1,3,5-7" names, in its order.</summary>
        public static List<int> ParsePages(string pages)
        {
            var list = new List<int>();
            foreach (string part in pages.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ends = part.Split('-');
                // "1,3,5-7" gives 1, 3, 5, 6, 7. Only the first and last ends count, so "2-4-6"
                // gives 2 to 6, and "7-5" adds nothing. Duplicates are kept. "5-" or a non-number
                // throws FormatException.
                int first = int.Parse(ends[0].Trim()), last = int.Parse(ends[ends.Length - 1].Trim());
                for (int page = first; page <= last; page++)
                    list.Add(page);
            }
            return list;
        }

        private IEnumerable<int> AllPages(string imagePath)
        {
            return Enumerable.Range(1, PageCount(Open(imagePath)));
        }

        private static int PageCount(Image image)
        {
            return image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0]));
        }

        private string Text(string imagePath, IEnumerable<int> pages, Rectangle region)
        {
            // Pages are read in the order given, with one tesseract run each, and their texts are
            // joined with newlines.
            return string.Join(Environment.NewLine, pages.Select(page => Read(imagePath, page, region).Text));
        }

        private DataSet Rectangles(string imagePath, IEnumerable<int> pages, Rectangle region, int level, string filter, bool matchCase)
        {
            var result = new DataSet("Text", "Page", "Left", "Top", "Width", "Height");
            // The comparison is ordinal, so with matchCase false the filter "total" keeps
            // "Total:". A null or empty filter keeps every item.
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Each page is read on its own and only items of the requested level are kept; each
            // row also records its page number.
            foreach (int page in pages)
                foreach (var item in Read(imagePath, page, region).Items.Where(i => i.Level == level))
                    if (string.IsNullOrEmpty(filter) || item.Text.IndexOf(filter, comparison) >= 0)
                        result.Rows.Add(result.CreateRow(item.Text, page, item.Box.Left, item.Box.Top, item.Box.Width, item.Box.Height));
            return result;
        }

        private class Item
        {
            public int Level;
            /// <summary>
            /// Holds the block, paragraph and line numbers from TSV columns 2 to 4, such as
            /// "1.1.2". A word and the line it belongs to share this key.
            /// </summary>
            public string Key;
            public string Text;
            public Rectangle Box;
        }

        private class Page
        {
            public string Text;
            public List<Item> Items;
        }

        /// <summary>One page read: the region cut out, scaled and inverted, read by tesseract, the boxes put back in the page's coordinates.</summary>
        private Page Read(string imagePath, int pageNo, Rectangle region)
        {
            Image source = Open(imagePath);
            int count = PageCount(source);
            // A 3-page image accepts pages 1 to 3; 0 or 4 throws before any file is written.
            if (pageNo < 1 || pageNo > count)
                throw new ArgumentOutOfRangeException(nameof(pageNo), string.Format("The image has no page {0}: it has {1}.", pageNo, count));
            // Frames count from 0, so page 1 is frame 0. This changes the active frame of the
            // cached image.
            source.SelectActiveFrame(new FrameDimension(source.FrameDimensionsList[0]), pageNo - 1);
            // A non-empty region is used exactly as given and is not clipped to the page.
            Rectangle area = region.IsEmpty ? new Rectangle(0, 0, source.Width, source.Height) : region;
            // Scale is a percentage, so 150 gives 1.5 and the area is enlarged before tesseract
            // reads it.
            double scale = config.Scale / 100.0;

            // The PNG and tesseract's .txt and .tsv outputs all share this fresh base name in the
            // temp folder.
            string work = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N"));
            try
            {
                // At scale 1.5, a 400x100 area becomes 600x150. The truncated size is floored at
                // 1, so a 3-pixel-wide area at 25 per cent stays 1 pixel wide instead of 0.
                var prepared = new Bitmap(Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale)));
                using (var g = Graphics.FromImage(prepared))
                {
                    // A new bitmap starts transparent, so it is painted white first and
                    // transparent parts of the page read as white.
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, new Rectangle(0, 0, prepared.Width, prepared.Height), area, GraphicsUnit.Pixel);
                }
                if (config.InvertImage)
                {
                    var inverted = ImageClient.ImageClient.Invert(prepared, false);
                    prepared.Dispose();
                    prepared = inverted;
                }
                using (prepared)
                    prepared.Save(work + ".png", ImageFormat.Png);

                RunTesseract(work);
                var items = new List<Item>();
                foreach (string line in File.ReadAllLines(work + ".tsv").Skip(1))
                {
                    string[] f = line.Split('\t');
                    // Skips rows with fewer than 12 fields and rows whose level is neither line
                    // nor word. Here the levels are tested as literal strings, not through the
                    // constants.
                    if (f.Length < 12 || (f[0] != "4" && f[0] != "5"))
                        continue;
                    // Maps a scaled TSV coordinate back to the page. At scale 1.5 with a region
                    // starting at x 50, a left of 300 becomes 200 and is placed at 250. Math.Round
                    // rounds halves to even.
                    Func<int, int> at = i => (int)Math.Round(int.Parse(f[i]) / scale);
                    items.Add(new Item
                    {
                        Level = int.Parse(f[0]),
                        Key = f[2] + "." + f[3] + "." + f[4],
                        Text = f[11],
                        Box = new Rectangle(area.X + at(6), area.Y + at(7), at(8), at(9))
                    });
                }
                // Blank words are removed first, so they add no empty gaps to the line texts built
                // next.
                items.RemoveAll(i => i.Level == WordLevel && string.IsNullOrWhiteSpace(i.Text));
                // Line rows carry no text of their own in the TSV, so each line's text is built
                // from the words that share its Key, joined by spaces in file order.
                foreach (var lineItem in items.Where(i => i.Level == LineLevel))
                    lineItem.Text = string.Join(" ", items.Where(i => i.Level == WordLevel && i.Key == lineItem.Key).Select(i => i.Text));
                // Drops lines that have no words left.
                items.RemoveAll(i => i.Level == LineLevel && i.Text.Length == 0);
                // The plain text comes from the .txt output, with tesseract's trailing form feed
                // and line breaks trimmed off.
                return new Page { Text = File.ReadAllText(work + ".txt").TrimEnd('\f', '\n', '\r', ' '), Items = items };
            }
            finally
            {
                // Runs even when tesseract fails; File.Delete does not throw for a file that was
                // never written.
                foreach (string ext in new[] { ".png", ".txt", ".tsv" })
                    File.Delete(work + ext);
            }
        }

        private void RunTesseract(string work)
        {
            string arguments = string.Format("\"{0}.png\" \"{0}\"", work);
            // Languages are joined with "+", so eng and deu give "-l eng+deu". With no languages,
            // tesseract uses its own default.
            if (config.Languages.Count > 0)
                arguments += " -l " + string.Join("+", config.Languages);
            if (config.ExactCopy)
                arguments += " -c preserve_interword_spaces=1";
            // EngineArguments is appended as it is, so an override must begin with a space, as in
            // " --psm 6". The trailing txt and tsv configs produce the two files that Read parses.
            arguments += EngineArguments + " txt tsv";
            var start = new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // full pipe cannot stall the process.
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws with tesseract's error text, and Read's finally then
                // removes the temporary files.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("tesseract failed: " + errors.Result.Trim());
            }
        }
    }
}

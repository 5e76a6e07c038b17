using System;
using System.Collections.Generic;
using System.Drawing;

namespace BelveNex.Plugins.OCR.ImageClient
{
    /// <summary>
    /// Measures how far the text lines of a page are skewed, from the page itself.
    /// </summary>
    public class Deskew
    {
        private const double MaxAngle = 15;
        private const double Step = 0.1;
        private readonly Bitmap image;

        public Deskew(Bitmap image)
        {
            this.image = image;
        }

        /// <summary>
        /// The angle in degrees, clockwise, by which the text lines run skewed: a Hough-style search for the angle at
        /// which the lower edges of the dark glyphs, projected across the lines, fall into the fewest, fullest rows.
        /// </summary>
        public double GetSkewAngle()
        {
            List<Point> edges = LowerEdges();
            double best = 0, bestScore = 0;
            // The half step lets the last angle still run although repeated adds of 0.1 drift, so
            // the search tries 301 angles from -15 to 15.
            for (double angle = -MaxAngle; angle <= MaxAngle + Step / 2; angle += Step)
            {
                double radians = angle * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
                // A projected row lies within ±(width + height), and the offset of width + height
                // + 1 keeps every index positive. For example, a 100x50 page gives 303 slots with
                // offset 151.
                var rows = new int[2 * (image.Width + image.Height) + 3];
                foreach (Point p in edges)
                    rows[(int)Math.Round(p.Y * cos - p.X * sin) + image.Width + image.Height + 1]++;
                double score = 0;
                // The sum of squares rewards edges piled into few rows. Ten edges in one row score
                // 100, but in ten rows score 10.
                foreach (int count in rows)
                    score += (double)count * count;
                // The comparison is strict, so a tie keeps the earlier, more negative angle. With
                // no edges every score is 0 and the angle is 0.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = angle;
                }
            }
            // Rounding drops the drift of the repeated adds, so -14.9999999 comes out as -15.
            return Math.Round(best, 1);
        }

        /// <summary>The dark pixels that have a light pixel below them.</summary>
        private List<Point> LowerEdges()
        {
            int width = image.Width, height = image.Height;
            int[] pixels = ImageClient.ReadPixels(image);
            // This is the luma with weights 299/587/114 in whole numbers; alpha is ignored. Below
            // 128 counts as dark.
            Func<int, bool> dark = argb => ((argb >> 16 & 0xFF) * 299 + (argb >> 8 & 0xFF) * 587 + (argb & 0xFF) * 114) / 1000 < 128;
            var edges = new List<Point>();
            // Each pixel is compared with the one below it, so the bottom row never yields an
            // edge.
            for (int y = 0; y < height - 1; y++)
                for (int x = 0; x < width; x++)
                    if (dark(pixels[y * width + x]) && !dark(pixels[(y + 1) * width + x]))
                        edges.Add(new Point(x, y));
            return edges;
        }
    }
}

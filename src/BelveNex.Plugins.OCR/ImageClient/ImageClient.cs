/*
 * Static image operations on System.Drawing bitmaps, none of which keeps state between calls.
 * Flips and right-angle turns clone the input and call RotateFlip, while free-angle turns redraw
 * the input onto a new canvas around its centre. Merges and overlays draw onto a fresh or freshly
 * loaded bitmap. Colour work (HSL mapping, inversion, template search) goes through ReadPixels,
 * which copies pixels into a row-by-row ARGB int array, and WritePixels, which builds a new 32-bit
 * ARGB bitmap from such an array. Methods that take a path load it with Image.FromFile and dispose
 * what they load, and each returned Bitmap is the caller's to dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BelveNex.Plugins.OCR.Binders.Image;

namespace BelveNex.Plugins.OCR.ImageClient
{
    /// <summary>
    /// The image operations behind the image activities. Each returns a new bitmap and leaves its input as it was.
    /// </summary>
    public static class ImageClient
    {
        /// <summary>The format that a file's extension names (PNG where it names none known).</summary>
        public static ImageFormat GetImageFormat(string path)
        {
            // Path.GetExtension includes the dot, so "scan.JPEG" becomes ".jpeg" once lowered and
            // maps to Jpeg. A path with no extension, or with one such as ".webp", falls to Png.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".bmp": return ImageFormat.Bmp;
                case ".gif": return ImageFormat.Gif;
                case ".jpg":
                case ".jpeg": return ImageFormat.Jpeg;
                case ".tif":
                case ".tiff": return ImageFormat.Tiff;
                default: return ImageFormat.Png;
            }
        }

        /// <summary>
        /// Each of these five wraps Turned with one RotateFlipType. The X flip mirrors left to
        /// right, the Y flip mirrors top to bottom, and the right-angle turns go clockwise, so a 90
        /// or 270 turn swaps width and height.
        /// </summary>
        public static Bitmap RotateImageHorizontal(Bitmap image) => Turned(image, RotateFlipType.RotateNoneFlipX);

        public static Bitmap RotateImageVertical(Bitmap image) => Turned(image, RotateFlipType.RotateNoneFlipY);

        public static Bitmap RotateImageNinty(Bitmap image) => Turned(image, RotateFlipType.Rotate90FlipNone);

        public static Bitmap RotateImageOneEighty(Bitmap image) => Turned(image, RotateFlipType.Rotate180FlipNone);

        public static Bitmap RotateImageTwoSeventy(Bitmap image) => Turned(image, RotateFlipType.Rotate270FlipNone);

        private static Bitmap Turned(Bitmap image, RotateFlipType turn)
        {
            // Cloning first keeps the caller's bitmap untouched, since RotateFlip changes the
            // bitmap it is called on in place.
            var result = (Bitmap)image.Clone();
            result.RotateFlip(turn);
            return result;
        }

        /// <summary>Turned clockwise by any angle, the canvas grown to hold the whole image.</summary>
        public static Bitmap RotateImg(Bitmap image, float angle)
        {
            // This is the bounding box of the turned rectangle. For a 100x50 image at 30 degrees,
            // cos is about 0.866 and sin is 0.5, giving width ceil(86.6+25)=112 and height
            // ceil(50+43.3)=94. Abs keeps both sums positive in every quadrant, so 150 degrees
            // gives the same box as 30.
            double radians = angle * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            int width = (int)Math.Ceiling(image.Width * cos + image.Height * sin);
            int height = (int)Math.Ceiling(image.Width * sin + image.Height * cos);
            return Rotated(image, angle, width, height, Color.Transparent);
        }

        /// <summary>Turned clockwise by a small deskew angle, the page size kept and the uncovered corners white.</summary>
        public static Bitmap RotateImgDeskew(Bitmap image, float angle)
        {
            // Unlike RotateImg, the canvas keeps the input's size, so the turned page's corners
            // that pass the edges are cut off and the uncovered corners show the white background.
            return Rotated(image, angle, image.Width, image.Height, Color.White);
        }

        private static Bitmap Rotated(Bitmap image, float angle, int width, int height, Color background)
        {
            // new Bitmap(width, height) is 32bpp ARGB, so RotateImg's transparent background stays
            // transparent. The input's DPI is copied because the fresh bitmap has a default of its
            // own.
            var result = new Bitmap(width, height);
            result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(background);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // GDI+ applies these transforms to drawn points in reverse order: the image is
                // first shifted so its centre sits at the origin, then turned by angle (clockwise,
                // as y grows downwards), then moved to the canvas centre, which centres it on a
                // canvas of any size.
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform(angle);
                g.TranslateTransform(-image.Width / 2f, -image.Height / 2f);
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            return result;
        }

        /// <summary>
        /// Bitmap.Clone with a rectangle copies that area in the input's pixel format, and it
        /// throws when the rectangle does not lie inside the image.
        /// </summary>
        public static Bitmap Crop(Bitmap image, int left, int top, int width, int height)
        {
            return image.Clone(new Rectangle(left, top, width, height), image.PixelFormat);
        }

        /// <summary>Writes the source scaled to width x height, in the format the destination's extension names.</summary>
        public static void ResizeImage(string sourcePath, string destinationPath, int width, int height)
        {
            // Disposing the loaded image frees the source file once the result is saved. The
            // source is stretched to exactly width by height, so the aspect ratio is not kept.
            using (var source = Image.FromFile(sourcePath))
            using (var result = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(result))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, width, height);
                }
                result.Save(destinationPath, GetImageFormat(destinationPath));
            }
        }

        /// <summary>The two images side by side.</summary>
        public static Bitmap MergeTwoImagesHorizontal(Image first, Image second)
        {
            // For a 100x40 and a 60x80 image, the canvas is 160x80 and the second image is drawn
            // at (100,0); the area below the shorter image stays transparent.
            return Merged(first, second, first.Width + second.Width, Math.Max(first.Height, second.Height), new Point(first.Width, 0));
        }

        /// <summary>The first image above the second.</summary>
        public static Bitmap MergeTwoImagesVertical(Image first, Image second)
        {
            // For the same 100x40 and 60x80 pair, the canvas is 100x120 and the second image
            // starts at (0,40).
            return Merged(first, second, Math.Max(first.Width, second.Width), first.Height + second.Height, new Point(0, first.Height));
        }

        private static Bitmap Merged(Image first, Image second, int width, int height, Point secondAt)
        {
            var result = new Bitmap(width, height);
            using (var g = Graphics.FromImage(result))
            {
                // The size is given explicitly so that images with differing DPI values are drawn
                // at their pixel size and not rescaled.
                g.DrawImage(first, 0, 0, first.Width, first.Height);
                g.DrawImage(second, secondAt.X, secondAt.Y, second.Width, second.Height);
            }
            return result;
        }

        /// <summary>The source with the overlay image drawn on it.</summary>
        public static Bitmap CreateOverlayImages(OverlayImageConstruct overlay)
        {
            // The source is copied into a fresh bitmap, so drawing never alters its file.
            var result = LoadCopy(overlay.SourceImage);
            using (var image = Image.FromFile(overlay.OverlayImage))
            using (var g = Graphics.FromImage(result))
            {
                // The overlay is stretched to the configured Width and Height whatever its own
                // size, and that same size decides its position.
                Point at = OverlayPosition(overlay, result.Size, new Size(overlay.Width, overlay.Height));
                g.DrawImage(image, at.X, at.Y, overlay.Width, overlay.Height);
            }
            return result;
        }

        /// <summary>The source with the text drawn in the font, size, colour and style given.</summary>
        public static Bitmap CreateOverlayString(OverlayImageConstruct overlay)
        {
            var result = LoadCopy(overlay.SourceImage);
            // overlay.Size is the em size in points, the unit this Font constructor uses.
            using (var font = new Font(overlay.Font, overlay.Size, overlay.MyFontStyle))
            using (var brush = new SolidBrush(overlay.Color))
            using (var g = Graphics.FromImage(result))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // MeasureString gives a fractional size. Size.Ceiling rounds it up so that the
                // right and bottom anchors place the whole text inside the padding.
                Size size = Size.Ceiling(g.MeasureString(overlay.OverlayString, font));
                Point at = OverlayPosition(overlay, result.Size, size);
                g.DrawString(overlay.OverlayString, font, brush, at.X, at.Y);
            }
            return result;
        }

        /// <summary>
        /// new Bitmap(source) copies the pixels into 32bpp ARGB. The loaded file can therefore be
        /// released at once, and Graphics.FromImage can draw on the copy even when the file is in
        /// an indexed format.
        /// </summary>
        private static Bitmap LoadCopy(string path)
        {
            using (var source = Image.FromFile(path))
                return new Bitmap(source);
        }

        /// <summary>X,Y for FreeSpace; else the chosen corner or centre, moved in by PadX,PadY.</summary>
        private static Point OverlayPosition(OverlayImageConstruct overlay, Size page, Size item)
        {
            // For an 800x600 page, a 100x50 item and pads of 10 and 20, right is 690 and bottom is
            // 530, so BottomRight gives (690,530). Center gives (350+10, 275+20) = (360,295): the
            // pads move a centred item down and right.
            int right = page.Width - item.Width - overlay.PadX, bottom = page.Height - item.Height - overlay.PadY;
            switch (overlay.OverlayImagePosition)
            {
                case OverlayImagePosition.TopLeft: return new Point(overlay.PadX, overlay.PadY);
                case OverlayImagePosition.TopRight: return new Point(right, overlay.PadY);
                case OverlayImagePosition.BottomLeft: return new Point(overlay.PadX, bottom);
                case OverlayImagePosition.BottomRight: return new Point(right, bottom);
                case OverlayImagePosition.Center:
                    return new Point((page.Width - item.Width) / 2 + overlay.PadX, (page.Height - item.Height) / 2 + overlay.PadY);
                // Any other position value uses X and Y as given, with no padding.
                default: return new Point(overlay.X, overlay.Y);
            }
        }
    
        /// <summary>Grey where the saturation is 0: each pixel's HSL saturation set to that percentage.</summary>
        public static Bitmap GrayscaleBySaturation(Bitmap image, int saturation)
        {
            // The percentage replaces each pixel's own saturation: 0 gives grey at the pixel's
            // lightness, and 100 gives full saturation. Values outside 0 to 100 are clamped in
            // MapHsl.
            return MapHsl(image, (h, s, l) => (h, saturation / 100.0, l));
        }

        /// <summary>
        /// The hue turned by that many degrees, the saturation scaled by that percentage (-100 grey, +100 double, so a
        /// grey stays grey), the brightness moved by that percentage.
        /// </summary>
        public static Bitmap HSB(Bitmap image, int hue, int saturation, int brightness)
        {
            // With hue 30, saturation -50 and brightness 10, a pixel of hue 350, saturation 0.8
            // and lightness 0.4 becomes hue 20 (380 wrapped), saturation 0.4 and lightness 0.5.
            return MapHsl(image, (h, s, l) => (h + hue, s * (1 + saturation / 100.0), l + brightness / 100.0));
        }

        public static Bitmap Invert(Bitmap image, bool invertAlpha)
        {
            // XOR with 0x00FFFFFF flips the red, green and blue bytes and keeps alpha. -1 has
            // every bit set, so it flips alpha too, and an opaque pixel becomes fully transparent.
            int mask = invertAlpha ? -1 : 0x00FFFFFF;
            int[] pixels = ReadPixels(image);
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] ^= mask;
            return WritePixels(pixels, image.Width, image.Height);
        }

        /// <summary>
        /// Where the needle first stands in the haystack (row by row), each colour channel allowed to differ by
        /// that share (0 to 1) of its range; Rectangle.Empty where it stands nowhere.
        /// </summary>
        public static Rectangle SearchBitmap(Bitmap needle, Bitmap haystack, double tolerance)
        {
            int[] small = ReadPixels(needle), large = ReadPixels(haystack);
            // A tolerance of 0.1 lets each channel differ by (int)25.5 = 25 steps, and 0 demands
            // exact matches. The outer loops try every top-left corner where the needle fits
            // whole, so a needle wider or taller than the haystack finds nothing.
            int w = needle.Width, h = needle.Height, width = haystack.Width, allowed = (int)(tolerance * 255);
            for (int top = 0; top + h <= haystack.Height; top++)
                for (int left = 0; left + w <= width; left++)
                {
                    bool found = true;
                    for (int y = 0; found && y < h; y++)
                        for (int x = 0; found && x < w; x++)
                        {
                            // Pixel (x,y) of an image stands at index y*width+x in its array.
                            int a = small[y * w + x], b = large[(top + y) * width + left + x];
                            // Shifts 0, 8 and 16 pick out blue, green and red, so the alpha byte
                            // is never compared. The found test in each loop ends the check of a
                            // corner at its first channel that differs.
                            for (int shift = 0; found && shift < 24; shift += 8)
                                found = Math.Abs((a >> shift & 0xFF) - (b >> shift & 0xFF)) <= allowed;
                        }
                    if (found)
                        return new Rectangle(left, top, w, h);
                }
            return Rectangle.Empty;
        }

        /// <summary>The bitmap's pixels as 32-bit ARGB values, row by row.</summary>
        internal static int[] ReadPixels(Bitmap image)
        {
            // The bitmap is copied into a new Bitmap and locked as 32bpp ARGB, so each pixel is
            // one int whatever the input's format. Rows are read from Scan0 plus y*Stride, which
            // keeps the array packed at width ints per row whatever the stride.
            int width = image.Width, height = image.Height;
            var pixels = new int[width * height];
            using (var copy = new Bitmap(image))
            {
                BitmapData data = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width, width);
                copy.UnlockBits(data);
            }
            return pixels;
        }

        /// <summary>
        /// This is the reverse of ReadPixels: pixels must hold at least width*height values in row
        /// order, and each row is copied to its place in a new 32bpp ARGB bitmap.
        /// </summary>
        internal static Bitmap WritePixels(int[] pixels, int width, int height)
        {
            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
                Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
            result.UnlockBits(data);
            return result;
        }

        /// <summary>Each pixel through HSL: hue in degrees, saturation and lightness 0 to 1 (clamped), alpha kept.</summary>
        private static Bitmap MapHsl(Bitmap image, Func<double, double, double, (double, double, double)> map)
        {
            // GetBrightness on System.Drawing's Color is the HSL lightness, so map works in HSL
            // throughout.
            int[] pixels = ReadPixels(image);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = Color.FromArgb(pixels[i]);
                var (h, s, l) = map(c.GetHue(), c.GetSaturation(), c.GetBrightness());
                // The double modulo wraps any hue into 0 to 360: -30 gives ((-30)+360)%360 = 330,
                // and 380 gives 20.
                h = ((h % 360) + 360) % 360;
                s = Math.Max(0, Math.Min(1, s));
                l = Math.Max(0, Math.Min(1, l));
                // q and p are the top and bottom of the channel range. For l 0.5 and s 0.4, q is
                // 0.5+0.4-0.2 = 0.7 and p is 1-0.7 = 0.3, and a grey (s 0) gives q = p = l.
                double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
                Func<double, int> channel = t =>
                {
                    // (t + 1) % 1 brings t, which runs from -1/3 up to 4/3, into 0 to 1. The curve
                    // then rises from p to q, holds q, falls back to p and holds p. Red, green and
                    // blue read it a third of a turn apart, so hue 0 gives q, p, p.
                    t = (t + 1) % 1;
                    double v = t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
                    return (int)Math.Round(v * 255);
                };
                // Alpha is copied from the input pixel unchanged.
                pixels[i] = Color.FromArgb(c.A, channel(h / 360 + 1 / 3.0), channel(h / 360), channel(h / 360 - 1 / 3.0)).ToArgb();
            }
            return WritePixels(pixels, image.Width, image.Height);
        }
    }
}

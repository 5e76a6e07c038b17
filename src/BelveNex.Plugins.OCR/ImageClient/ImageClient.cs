using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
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

        public static Bitmap RotateImageHorizontal(Bitmap image) => Turned(image, RotateFlipType.RotateNoneFlipX);

        public static Bitmap RotateImageVertical(Bitmap image) => Turned(image, RotateFlipType.RotateNoneFlipY);

        public static Bitmap RotateImageNinty(Bitmap image) => Turned(image, RotateFlipType.Rotate90FlipNone);

        public static Bitmap RotateImageOneEighty(Bitmap image) => Turned(image, RotateFlipType.Rotate180FlipNone);

        public static Bitmap RotateImageTwoSeventy(Bitmap image) => Turned(image, RotateFlipType.Rotate270FlipNone);

        private static Bitmap Turned(Bitmap image, RotateFlipType turn)
        {
            var result = (Bitmap)image.Clone();
            result.RotateFlip(turn);
            return result;
        }

        /// <summary>Turned clockwise by any angle, the canvas grown to hold the whole image.</summary>
        public static Bitmap RotateImg(Bitmap image, float angle)
        {
            double radians = angle * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            int width = (int)Math.Ceiling(image.Width * cos + image.Height * sin);
            int height = (int)Math.Ceiling(image.Width * sin + image.Height * cos);
            return Rotated(image, angle, width, height, Color.Transparent);
        }

        /// <summary>Turned clockwise by a small deskew angle, the page size kept and the uncovered corners white.</summary>
        public static Bitmap RotateImgDeskew(Bitmap image, float angle)
        {
            return Rotated(image, angle, image.Width, image.Height, Color.White);
        }

        private static Bitmap Rotated(Bitmap image, float angle, int width, int height, Color background)
        {
            var result = new Bitmap(width, height);
            result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (var g = Graphics.FromImage(result))
            {
                g.Clear(background);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform(angle);
                g.TranslateTransform(-image.Width / 2f, -image.Height / 2f);
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            return result;
        }

        public static Bitmap Crop(Bitmap image, int left, int top, int width, int height)
        {
            return image.Clone(new Rectangle(left, top, width, height), image.PixelFormat);
        }

        /// <summary>Writes the source scaled to width x height, in the format the destination's extension names.</summary>
        public static void ResizeImage(string sourcePath, string destinationPath, int width, int height)
        {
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
            return Merged(first, second, first.Width + second.Width, Math.Max(first.Height, second.Height), new Point(first.Width, 0));
        }

        /// <summary>The first image above the second.</summary>
        public static Bitmap MergeTwoImagesVertical(Image first, Image second)
        {
            return Merged(first, second, Math.Max(first.Width, second.Width), first.Height + second.Height, new Point(0, first.Height));
        }

        private static Bitmap Merged(Image first, Image second, int width, int height, Point secondAt)
        {
            var result = new Bitmap(width, height);
            using (var g = Graphics.FromImage(result))
            {
                g.DrawImage(first, 0, 0, first.Width, first.Height);
                g.DrawImage(second, secondAt.X, secondAt.Y, second.Width, second.Height);
            }
            return result;
        }

        /// <summary>The source with the overlay image drawn on it.</summary>
        public static Bitmap CreateOverlayImages(OverlayImageConstruct overlay)
        {
            var result = LoadCopy(overlay.SourceImage);
            using (var image = Image.FromFile(overlay.OverlayImage))
            using (var g = Graphics.FromImage(result))
            {
                Point at = OverlayPosition(overlay, result.Size, new Size(overlay.Width, overlay.Height));
                g.DrawImage(image, at.X, at.Y, overlay.Width, overlay.Height);
            }
            return result;
        }

        /// <summary>The source with the text drawn in the font, size, colour and style given.</summary>
        public static Bitmap CreateOverlayString(OverlayImageConstruct overlay)
        {
            var result = LoadCopy(overlay.SourceImage);
            using (var font = new Font(overlay.Font, overlay.Size, overlay.MyFontStyle))
            using (var brush = new SolidBrush(overlay.Color))
            using (var g = Graphics.FromImage(result))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                Size size = Size.Ceiling(g.MeasureString(overlay.OverlayString, font));
                Point at = OverlayPosition(overlay, result.Size, size);
                g.DrawString(overlay.OverlayString, font, brush, at.X, at.Y);
            }
            return result;
        }

        private static Bitmap LoadCopy(string path)
        {
            using (var source = Image.FromFile(path))
                return new Bitmap(source);
        }

        /// <summary>X,Y for FreeSpace; else the chosen corner or centre, moved in by PadX,PadY.</summary>
        private static Point OverlayPosition(OverlayImageConstruct overlay, Size page, Size item)
        {
            int right = page.Width - item.Width - overlay.PadX, bottom = page.Height - item.Height - overlay.PadY;
            switch (overlay.OverlayImagePosition)
            {
                case OverlayImagePosition.TopLeft: return new Point(overlay.PadX, overlay.PadY);
                case OverlayImagePosition.TopRight: return new Point(right, overlay.PadY);
                case OverlayImagePosition.BottomLeft: return new Point(overlay.PadX, bottom);
                case OverlayImagePosition.BottomRight: return new Point(right, bottom);
                case OverlayImagePosition.Center:
                    return new Point((page.Width - item.Width) / 2 + overlay.PadX, (page.Height - item.Height) / 2 + overlay.PadY);
                default: return new Point(overlay.X, overlay.Y);
            }
        }
    }
}

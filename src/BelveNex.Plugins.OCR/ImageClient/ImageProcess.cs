using System;
using System.Drawing;

namespace BelveNex.Plugins.OCR.ImageClient
{
    /// <summary>
    /// Filters and colour adjustments applied in turn to the bitmap it holds.
    /// </summary>
    public class ImageProcess
    {
        private int[] pixels;
        private int width, height;

        public void SetImage(Bitmap image)
        {
            // Pixels are ARGB, row by row. A filter called before SetImage finds no pixels and
            // throws.
            pixels = ImageClient.ReadPixels(image);
            width = image.Width;
            height = image.Height;
        }

        public Bitmap GetImage()
        {
            return ImageClient.WritePixels(pixels, width, height);
        }

        /// <summary>Sharpen: edges -2, corners 0, the weight in the centre.</summary>
        public void ApplySharpen(double weight)
        {
            // The kernel sums to weight - 8. Weight 11 divides by 3, and weight 8 sums to 0, so it
            // divides by 1.
            Convolve(new[] { 0, -2, 0, -2, weight, -2, 0, -2, 0 });
        }

        /// <summary>Smooth: all 1, the weight in the centre.</summary>
        public void ApplySmooth(double weight)
        {
            // The kernel sums to weight + 8, so the result stays an average of the neighbourhood.
            Convolve(new[] { 1, 1, 1, 1, weight, 1, 1, 1, 1 });
        }

        /// <summary>Gaussian blur: corners 1, edges 2, the peak in the centre.</summary>
        public void ApplyGaussianBlur(double peak)
        {
            Convolve(new[] { 1, 2, 1, 2, peak, 2, 1, 2, 1 });
        }

        /// <summary>Mean removal: all -1, the weight in the centre.</summary>
        public void ApplyMeanRemoval(double weight)
        {
            // Weight 9 sums to 1, which leaves flat areas as they are.
            Convolve(new[] { -1, -1, -1, -1, weight, -1, -1, -1, -1 });
        }

        /// <summary>Emboss Laplacian: corners -1, edges 0, the weight in the centre, lifted by 127.</summary>
        public void ApplyEmbossLaplacian(double weight)
        {
            // The kernel sums to weight - 4. At weight 4 the sum is 0, so a flat area gives 0 and
            // the offset lifts it to mid grey.
            Convolve(new[] { -1, 0, -1, 0, weight, 0, -1, 0, -1 }, 127);
        }

        /// <summary>Adds each value (-255 to 255) to its channel.</summary>
        public void ApplyColorFilter(int red, int green, int blue)
        {
            MapChannels(r => r + red, g => g + green, b => b + blue);
        }

        /// <summary>The gamma of each channel (0.2 to 5; 1 leaves it).</summary>
        public void ApplyGamma(double red, double green, double blue)
        {
            // The exponent is 1/value, so 2 brightens: 128 becomes about 181.
            Func<double, Func<int, double>> gamma = value => c => 255 * Math.Pow(c / 255.0, 1 / value);
            MapChannels(gamma(red), gamma(green), gamma(blue));
        }

        /// <summary>Contrast from -100 to 100, around the middle grey.</summary>
        public void ApplyContrast(int contrast)
        {
            // The factor is squared: 50 gives 2.25, 100 gives 4, and -100 gives 0, which turns
            // every channel to 128.
            double factor = Math.Pow((100.0 + contrast) / 100, 2);
            Func<int, double> stretch = c => ((c / 255.0 - 0.5) * factor + 0.5) * 255;
            MapChannels(stretch, stretch, stretch);
        }

        /// <summary>Adds the value (-255 to 255) to every channel.</summary>
        public void ApplyBrightness(int brightness)
        {
            MapChannels(r => r + brightness, g => g + brightness, b => b + brightness);
        }

        private static int Clamp(double value)
        {
            // Math.Round rounds halves to even, so 2.5 gives 2. Values beyond 0..255 saturate at
            // the ends.
            return (int)Math.Max(0, Math.Min(255, Math.Round(value)));
        }

        private void MapChannels(Func<int, double> red, Func<int, double> green, Func<int, double> blue)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = Color.FromArgb(pixels[i]);
                // Alpha is kept; each colour channel goes through its own function.
                pixels[i] = Color.FromArgb(c.A, Clamp(red(c.R)), Clamp(green(c.G)), Clamp(blue(c.B))).ToArgb();
            }
        }

        /// <summary>A 3x3 convolution, divided by the kernel's sum (1 where it sums to 0), plus the offset; the border pixels are kept.</summary>
        private void Convolve(double[] kernel, double offset = 0)
        {
            double factor = 0;
            foreach (double k in kernel)
                factor += k;
            if (factor == 0)
                factor = 1;
            // The results go to a copy so every neighbourhood reads unfiltered pixels. Writing in
            // place would feed filtered values into the next pixel.
            var result = (int[])pixels.Clone();
            // The one-pixel border is never written, and an image under 3 pixels on a side is left
            // as it was.
            for (int y = 1; y < height - 1; y++)
                for (int x = 1; x < width - 1; x++)
                {
                    double r = 0, g = 0, b = 0;
                    for (int i = 0; i < 9; i++)
                    {
                        // i / 3 picks the row and i % 3 the column, so the kernel is read row by
                        // row from the top left.
                        int p = pixels[(y + i / 3 - 1) * width + x + i % 3 - 1];
                        r += kernel[i] * (p >> 16 & 0xFF);
                        g += kernel[i] * (p >> 8 & 0xFF);
                        b += kernel[i] * (p & 0xFF);
                    }
                    // Alpha is taken from the centre pixel only, not convolved.
                    int alpha = pixels[y * width + x] >> 24 & 0xFF;
                    result[y * width + x] = Color.FromArgb(alpha, Clamp(r / factor + offset), Clamp(g / factor + offset), Clamp(b / factor + offset)).ToArgb();
                }
            pixels = result;
        }
    }
}

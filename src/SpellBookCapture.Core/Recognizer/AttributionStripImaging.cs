/*
 * Locates a card inside a captured photo and turns regions of it into grayscale pixel buffers for
 * recognition. DetectCardBounds works on a downscaled clone. It estimates a background colour from
 * the border, counts the pixels that differ from it in each row and column, and returns the full
 * frame whenever segmentation fails. CropFraction and CropStrip convert to 8-bit gray, crop,
 * upscale with Lanczos3 and copy the pixels out through Extract. Binarize splits a GrayImage at
 * its Otsu threshold. The methods keep no state between calls.
 */
using SpellBookCapture.Core.Ocr;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SpellBookCapture.Core.Recognizer;

public static class AttributionStripImaging
{
    /// <summary>
    /// Strip height as a share of image height; on a 1000-row image, 0.18 gives a 180-row strip.
    /// </summary>
    public const double DefaultHeightFraction = 0.18;
    /// <summary>
    /// Upscale factor applied to each crop after cutting it out.
    /// </summary>
    public const int DefaultScale = 3;

    // Crop fractions of the full captured card that cover the attribution
    // block near its bottom-left corner.
    public static readonly IReadOnlyList<(double X, double Y, double W, double H)> AttributionBlockCrops =
        new[]
        {
            (0.02, 0.900, 0.45, 0.085),
            (0.02, 0.915, 0.42, 0.070),
            (0.02, 0.925, 0.40, 0.060)
        };

    /// <summary>
    /// Returns bounds in the original image's coordinates, or the whole frame when no usable box is
    /// found.
    /// </summary>
    public static Rectangle DetectCardBounds(Image<Rgba32> image)
    {
        int origW = image.Width;
        int origH = image.Height;
        if (origW < 8 || origH < 8)
        {
            return new Rectangle(0, 0, origW, origH);
        }

        // Segmentation thresholds are relative, so run them on a bounded
        // copy and scale the final bounds back to the original coordinates.
        const int maxDim = 900;
        // A 3000x2000 image gives 900/3000 = 0.3 and a 900x600 working copy; images already within
        // 900 pixels use scale 1 and an unresized clone.
        double detectScale = Math.Min(1.0, (double)maxDim / Math.Max(origW, origH));

        using Image<Rgba32> working = detectScale >= 1.0
            ? image.Clone()
            : image.Clone(c => c.Resize(
                Math.Max(1, (int)(origW * detectScale)),
                Math.Max(1, (int)(origH * detectScale))));

        int w = working.Width;
        int h = working.Height;
        Rgba32 background = EstimateBorderBackground(working);
        int[] rowCounts = new int[h];
        int[] colCounts = new int[w];
        working.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    // A pixel counts when it is far from the background colour or noticeably
                    // coloured, and it adds to both its row and its column tally.
                    if (!DiffersFromBackground(row[x], background))
                    {
                        continue;
                    }

                    rowCounts[y]++;
                    colCounts[x]++;
                }
            }
        });

        // A row must have at least 1/45 of the width differing (20 pixels at width 900, never
        // fewer than 4) to count as card.
        int rowThreshold = Math.Max(4, w / 45);
        int top = FirstAtOrAbove(rowCounts, rowThreshold);
        int bottom = LastAtOrAbove(rowCounts, rowThreshold);
        // This covers no qualifying row at all, or only a single one.
        if (top < 0 || bottom <= top)
        {
            return new Rectangle(0, 0, origW, origH);
        }

        // Bound horizontal edges by the widest run of columns whose count is
        // high relative to the vertical extent already found.
        int vSpan = bottom - top + 1;
        // A 600-row vertical extent requires 25 differing pixels per column.
        int colThreshold = Math.Max(3, vSpan / 24);
        (int left, int right) = WidestColumnRun(colCounts, colThreshold);
        if (left < 0 || right <= left)
        {
            return new Rectangle(0, 0, origW, origH);
        }

        // A box narrower or shorter than a tenth of the frame means
        // segmentation failed; treat it as no usable crop.
        if (right - left < w / 10 || bottom - top < h / 10)
        {
            return new Rectangle(0, 0, origW, origH);
        }

        // Margin of about 1/35 of the box size, at least 2 pixels; a 700-wide box gets 20 pixels
        // each side.
        int padX = Math.Max(2, (right - left + 1) / 35);
        int padY = Math.Max(2, (bottom - top + 1) / 35);
        // Maps working coordinates back; at scale 0.3, working x = 100 becomes original x = 333.
        double inv = 1.0 / detectScale;
        int cardX = Math.Clamp((int)((left - padX) * inv), 0, origW - 1);
        int cardY = Math.Clamp((int)((top - padY) * inv), 0, origH - 1);
        // The lower clamp bound of cardX keeps the width at least 1.
        int cardRight = Math.Clamp((int)((right + padX) * inv), cardX, origW - 1);
        int cardBottom = Math.Clamp((int)((bottom + padY) * inv), cardY, origH - 1);
        return new Rectangle(cardX, cardY, cardRight - cardX + 1, cardBottom - cardY + 1);
    }

    /// <summary>
    /// Samples the top and bottom rows every w/160 pixels and the outer columns every h/160 rows.
    /// It takes the median of each channel separately, so the result need not match any sampled
    /// pixel.
    /// </summary>
    private static Rgba32 EstimateBorderBackground(Image<Rgba32> image)
    {
        int w = image.Width;
        int h = image.Height;
        List<Rgba32> samples = new(Math.Max(w, h) * 2);
        image.ProcessPixelRows(accessor =>
        {
            Span<Rgba32> top = accessor.GetRowSpan(0);
            Span<Rgba32> bottom = accessor.GetRowSpan(h - 1);
            int stepX = Math.Max(1, w / 160);
            for (int x = 0; x < w; x += stepX)
            {
                samples.Add(top[x]);
                samples.Add(bottom[x]);
            }

            int stepY = Math.Max(1, h / 160);
            for (int y = 0; y < h; y += stepY)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                samples.Add(row[0]);
                samples.Add(row[w - 1]);
            }
        });

        if (samples.Count == 0)
        {
            return new Rgba32(0, 0, 0);
        }

        byte MedianChannel(Func<Rgba32, byte> select)
        {
            // Index Count/2 picks the upper median when the count is even.
            return samples.Select(select).OrderBy(v => v).ElementAt(samples.Count / 2);
        }

        return new Rgba32(MedianChannel(p => p.R), MedianChannel(p => p.G), MedianChannel(p => p.B));
    }

    /// <summary>
    /// Differs when the RGB distance exceeds 38 or the channel spread exceeds 28. Against
    /// (240,240,240), the pixel (200,200,200) gives distance 69 and differs; (230,235,240) gives
    /// distance 11 and spread 10, so it does not.
    /// </summary>
    private static bool DiffersFromBackground(Rgba32 p, Rgba32 bg)
    {
        int dr = p.R - bg.R;
        int dg = p.G - bg.G;
        int db = p.B - bg.B;
        double dist = Math.Sqrt(dr * dr + dg * dg + db * db);
        int max = Math.Max(p.R, Math.Max(p.G, p.B));
        int min = Math.Min(p.R, Math.Min(p.G, p.B));
        return dist > 38 || max - min > 28;
    }

    /// <summary>
    /// Returns -1 when no value reaches the threshold.
    /// </summary>
    private static int FirstAtOrAbove(int[] values, int threshold)
    {
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] >= threshold)
            {
                return i;
            }
        }

        return -1;
    }

    private static int LastAtOrAbove(int[] values, int threshold)
    {
        for (int i = values.Length - 1; i >= 0; i--)
        {
            if (values[i] >= threshold)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds the longest contiguous run at or above the threshold. Ties keep the earlier run, and a
    /// one-column run is never chosen. With counts [5,5,1,5,5,5] and threshold 3, the result is
    /// (3,5). If nothing qualifies, it returns (-1,-1).
    /// </summary>
    private static (int Start, int End) WidestColumnRun(int[] counts, int threshold)
    {
        int bestStart = -1;
        int bestEnd = -1;
        int runStart = -1;
        for (int i = 0; i < counts.Length; i++)
        {
            if (counts[i] >= threshold)
            {
                runStart = runStart < 0 ? i : runStart;
                continue;
            }

            if (runStart >= 0 && i - 1 - runStart > bestEnd - bestStart)
            {
                bestStart = runStart;
                bestEnd = i - 1;
            }

            runStart = -1;
        }

        // A run that reaches the last column is closed here, because the loop only closes runs at
        // a below-threshold column.
        if (runStart >= 0 && counts.Length - 1 - runStart > bestEnd - bestStart)
        {
            bestStart = runStart;
            bestEnd = counts.Length - 1;
        }

        return (bestStart, bestEnd);
    }

    public static GrayImage ToGray(Image<Rgba32> image)
    {
        using Image<L8> gray = image.CloneAs<L8>();
        return Extract(gray);
    }

    /// <summary>
    /// The box is given as fractions of width and height, rounded and clipped to the image. On a
    /// 1000x1400 image, (0.02, 0.9, 0.45, 0.085) becomes 450x119 at (20,1260), which scale 3 turns
    /// into 1350x357. The method returns null when the clipped box is under 2 pixels either way.
    /// </summary>
    public static GrayImage? CropFraction(
        Image<Rgba32> image,
        (double X, double Y, double W, double H) box,
        int scale = DefaultScale)
    {
        int x = (int)Math.Round(image.Width * box.X);
        int y = (int)Math.Round(image.Height * box.Y);
        int w = (int)Math.Round(image.Width * box.W);
        int h = (int)Math.Round(image.Height * box.H);
        Rectangle rect = Rectangle.Intersect(
            new Rectangle(x, y, w, h),
            new Rectangle(0, 0, image.Width, image.Height));
        if (rect.Width < 2 || rect.Height < 2)
        {
            return null;
        }

        using Image<L8> gray = image.CloneAs<L8>();
        // Cropping first means only the region is resampled, not the whole image.
        gray.Mutate(c =>
        {
            c.Crop(rect);
            if (scale > 1)
            {
                c.Resize(rect.Width * scale, rect.Height * scale, KnownResamplers.Lanczos3);
            }
        });

        return Extract(gray);
    }

    /// <summary>
    /// Returns a full-width band along the chosen edge, or null when StripRect rejects the inputs.
    /// </summary>
    public static GrayImage? CropStrip(Image<Rgba32> image, Edge edge, double heightFraction = DefaultHeightFraction, int scale = DefaultScale)
    {
        Rectangle? rect = StripRect(image.Width, image.Height, edge, heightFraction);
        if (rect is not { Width: >= 1, Height: >= 1 })
        {
            return null;
        }

        using Image<L8> gray = image.CloneAs<L8>();
        gray.Mutate(c =>
        {
            c.Crop(rect.Value);
            if (scale > 1)
            {
                c.Resize(rect.Value.Width * scale, rect.Value.Height * scale, KnownResamplers.Lanczos3);
            }
        });

        return Extract(gray);
    }

    /// <summary>
    /// On a height of 1000 with fraction 0.18, the strip is 180 rows, starting at y = 820 for
    /// Bottom and y = 0 for Top.
    /// </summary>
    public static Rectangle? StripRect(int width, int height, Edge edge, double heightFraction = DefaultHeightFraction)
    {
        if (width <= 1 || height <= 1 || heightFraction <= 0 || heightFraction >= 1)
        {
            return null;
        }

        int stripH = (int)Math.Round(height * heightFraction);
        // Tiny images round to zero rows; for example, height 2 times 0.18 rounds to 0.
        if (stripH < 1)
        {
            return null;
        }

        int y = edge == Edge.Bottom ? height - stripH : 0;
        Rectangle rect = Rectangle.Intersect(
            new Rectangle(0, y, width, stripH),
            new Rectangle(0, 0, width, height));
        return rect.Width >= 1 && rect.Height >= 1 ? rect : null;
    }

    /// <summary>
    /// Without invert, pixels at or below the threshold become 0 and the rest become 255. With
    /// invert, light pixels become 0 instead. The input buffer is left unchanged.
    /// </summary>
    public static GrayImage Binarize(GrayImage image, bool invert)
    {
        int threshold = OtsuThreshold(image.Pixels);
        byte[] output = new byte[image.Pixels.Length];
        for (int i = 0; i < image.Pixels.Length; i++)
        {
            bool isDark = image.Pixels[i] <= threshold;
            bool keep = invert ? !isDark : isDark;
            output[i] = keep ? (byte)0 : (byte)255;
        }

        return new GrayImage(output, image.Width, image.Height);
    }

    /// <summary>
    /// Copies the gray pixels out one byte per pixel, row after row.
    /// </summary>
    private static GrayImage Extract(Image<L8> gray)
    {
        byte[] pixels = new byte[gray.Width * gray.Height];
        gray.CopyPixelDataTo(pixels);
        return new GrayImage(pixels, gray.Width, gray.Height);
    }

    /// <summary>
    /// Builds a 256-bin histogram and chooses the t that maximises
    /// weightLow·weightHigh·(meanLow−meanHigh)², where the low class includes t. If every pixel has
    /// the same value, no split exists and 127 is returned.
    /// </summary>
    internal static int OtsuThreshold(ReadOnlySpan<byte> pixels)
    {
        Span<int> hist = stackalloc int[256];
        foreach (byte p in pixels)
        {
            hist[p]++;
        }

        int total = pixels.Length;
        if (total == 0)
        {
            return 127;
        }

        long sumAll = 0;
        for (int i = 0; i < 256; i++)
        {
            sumAll += (long)i * hist[i];
        }

        long sumLow = 0;
        int weightLow = 0;
        double bestVar = -1;
        int bestT = 127;
        for (int t = 0; t < 256; t++)
        {
            weightLow += hist[t];
            if (weightLow == 0)
            {
                continue;
            }

            int weightHigh = total - weightLow;
            if (weightHigh == 0)
            {
                // Stops once every pixel has fallen into the low class, because no further split
                // is possible.
                break;
            }

            sumLow += (long)t * hist[t];
            double meanLow = (double)sumLow / weightLow;
            double meanHigh = (double)(sumAll - sumLow) / weightHigh;
            // Computed in double because the product of the two weights alone can exceed int range
            // on large images.
            double between = (double)weightLow * weightHigh * (meanLow - meanHigh) * (meanLow - meanHigh);
            if (between > bestVar)
            {
                bestVar = between;
                bestT = t;
            }
        }

        return bestT;
    }

    public enum Edge
    {
        Bottom,
        Top
    }
}

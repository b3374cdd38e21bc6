/*
 * CreateMask turns a color page into a 1-bit text mask in four stages: integer grayscale, Sauvola
 * adaptive thresholding over a window sized from the page, 4-connected component labeling with
 * size, shape and saturation filters, and packing into a black-on-white 1bpp bitmap at the source
 * resolution. The stages pass flat byte arrays of w*h entries in row-major order, with 1 marking
 * foreground. Pixels are read through LockBits as 24bpp, and row loops run in parallel with each
 * row writing only its own slice. ConvertTo1bpp is a separate, simpler path that binarizes with
 * one global threshold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace CustomMrcCompressor
{
    public static class SegmentationEngine
    {
        /// <summary>
        /// Derives the window radius and Sauvola k from the page size and settings, then thresholds
        /// and filters. Blob filtering also reads src to measure each component's color.
        /// </summary>
        public static Bitmap CreateMask(Bitmap src, MrcSettings s)
        {
            int w = src.Width;
            int h = src.Height;
            byte[] gray = ToGrayscale(src, w, h);

            // Sauvola Parameter dynamisch berechnen
            // Fenstergröße ca. 2% der langen Kante
            int radius = (int)(Math.Max(w, h) * 0.02);

            // Radius muss ungerade sein für Mittelpunkt in der Mitte, wir erzwingen es
            if (radius % 2 == 0) radius += 1;
            // Example: a 3000x2000 page gives 60, made odd as 61; a 500x400 page gives 10, then
            // 11, then is raised to 15. The window actually spans 2*(r/2)+1 pixels, which is 61
            // for r = 61.
            if (radius < 15) radius = 15; // Minimum Fenstergröße

            // Mapping: TextThreshold (100-200) -> Sauvola k (0.32 - 0.15)
            // threshold 100 => k hoch (0.32)
            // threshold 200 => k niedrig (0.15)
            double k = 0.5 - (s.TextThreshold / 255.0) * 0.45;
            // Example: TextThreshold 128 gives k = 0.5 - 0.502*0.45, about 0.274.
            if (k < 0.01) k = 0.01;

            byte[] binArr = AdaptiveThresholdSauvola(gray, w, h, radius, k);
            byte[] refined = FilterBlobs(binArr, w, h, s, src);

            return To1bppBitmap(refined, w, h, src.HorizontalResolution, src.VerticalResolution);
        }

        /// <summary>
        /// Locking as 24bpp returns B,G,R byte triples whatever the source format. Rows are
        /// addressed by stride because it may include padding, while gray is packed at w bytes per
        /// row. The integer weights truncate, so pure white stays 255.
        /// </summary>
        private static unsafe byte[] ToGrayscale(Bitmap src, int w, int h)
        {
            byte[] gray = new byte[w * h];
            var data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte* srcPtr = (byte*)data.Scan0;
            int stride = data.Stride;

            // Each row writes only its own slice of gray, and Parallel.For returns only after all
            // rows finish, so the unlock below follows every read.
            Parallel.For(0, h, y =>
            {
                byte* rowPtr = srcPtr + (y * stride);
                int offset = y * w;
                for (int x = 0; x < w; x++)
                {
                    int b = rowPtr[x * 3];
                    int g = rowPtr[x * 3 + 1];
                    int r = rowPtr[x * 3 + 2];
                    gray[offset + x] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                }
            });

            src.UnlockBits(data);
            return gray;
        }

        /// <summary>
        /// Returns 1 for pixels darker than their local threshold and 0 otherwise, in the same
        /// row-major layout as gray.
        /// </summary>
        private static byte[] AdaptiveThresholdSauvola(byte[] gray, int w, int h, int r, double k)
        {
            byte[] bin = new byte[w * h];
            long[] integralImg = new long[w * h];
            long[] integralSqImg = new long[w * h];

            // 1. Integralbild berechnen
            int index = 0;
            // Each integral entry holds the sum over all pixels at or above and left of it, built
            // as the entry directly above plus the current row's running sum. The squared image
            // lets variance come from the same four lookups.
            for (int y = 0; y < h; y++)
            {
                long rowSum = 0;
                long rowSqSum = 0;
                for (int x = 0; x < w; x++)
                {
                    byte pixelVal = gray[index];
                    rowSum += pixelVal;
                    rowSqSum += pixelVal * pixelVal;

                    if (y == 0)
                    {
                        integralImg[index] = rowSum;
                        integralSqImg[index] = rowSqSum;
                    }
                    else
                    {
                        integralImg[index] = integralImg[index - w] + rowSum;
                        integralSqImg[index] = integralSqImg[index - w] + rowSqSum;
                    }
                    index++;
                }
            }

            // The window is clipped at the image borders, so edge pixels average over fewer
            // pixels: at corner (0,0) with r2 = 7 it covers 8x8 = 64.
            int r2 = r / 2;

            // 2. Pixel-wise Thresholding (parallelisiert)
            Parallel.For(0, h, y =>
            {
                int y1 = Math.Max(0, y - r2);
                int y2 = Math.Min(h - 1, y + r2);
                // sy1 and sx1 point one row above and one column left of the window and go
                // negative at the top or left edge. The indexes built from them are read only when
                // y1 > 0 or x1 > 0 makes them valid.
                int sy1 = (y1 - 1) * w;
                int sy2 = y2 * w;

                for (int x = 0; x < w; x++)
                {
                    int x1 = Math.Max(0, x - r2);
                    int x2 = Math.Min(w - 1, x + r2);
                    int sx1 = x1 - 1;

                    int idxA = sy1 + sx1;
                    int idxB = sy1 + x2;
                    int idxC = sy2 + sx1;
                    int idxD = sy2 + x2;

                    long sum = integralImg[idxD];
                    long sqSum = integralSqImg[idxD];

                    // Inclusion-exclusion: sum = D - B - C + A, dropping the terms that would fall
                    // outside the top or left edge.
                    if (y1 > 0) { sum -= integralImg[idxB]; sqSum -= integralSqImg[idxB]; }
                    if (x1 > 0) { sum -= integralImg[idxC]; sqSum -= integralSqImg[idxC]; }
                    if (y1 > 0 && x1 > 0) { sum += integralImg[idxA]; sqSum += integralSqImg[idxA]; }

                    int area = (x2 - x1 + 1) * (y2 - y1 + 1);
                    double mean = (double)sum / area;
                    double variance = (double)sqSum / area - mean * mean;
                    double stdDev = Math.Sqrt(Math.Max(0, variance));

                    // Sauvola with dynamic range 128. For mean 200, stdDev 10 and k 0.27 the
                    // threshold is 200*(1 + 0.27*(10/128 - 1)), about 150. A pixel of 140 becomes
                    // foreground and one of 160 does not.
                    double threshold = mean * (1.0 + k * ((stdDev / 128.0) - 1.0));

                    // In a dark, low-contrast window the centre is marked foreground whatever its
                    // value, so uniformly dark areas fill solid and are left to the blob filters.
                    if (stdDev < 15 && mean < 120)
                    {
                        bin[y * w + x] = 1;
                    }
                    else
                    {
                        bin[y * w + x] = (byte)((gray[y * w + x] < threshold) ? 1 : 0);
                    }
                }
            });

            return bin;
        }

        /// <summary>
        /// Area counts labeled pixels, W and H give the bounding box, and Density is the integer
        /// percentage of the box covered: 95 pixels in a 10x10 box gives 95.
        /// </summary>
        private struct BlobStats
        {
            public int Label, X, Y, W, H, Area, Density;
        }

        /// <summary>
        /// Labels 4-connected foreground components (no diagonal links) with ids from 1, where 0
        /// means unlabeled. It records each component in blobs and keeps it only if it passes the
        /// size, shape and color tests.
        /// </summary>
        private static unsafe byte[] FilterBlobs(byte[] bin, int w, int h, MrcSettings s, Bitmap src)
        {
            var labels = new int[w * h];
            var blobs = new List<BlobStats>();
            int label = 1;
            // A pixel is labeled when it is pushed, so each is pushed at most once and a stack of
            // w*h entries cannot overflow.
            var stack = new int[w * h];

            for (int i = 0; i < w * h; i++)
            {
                if (bin[i] == 1 && labels[i] == 0)
                {
                    int minX = w, maxX = 0, minY = h, maxY = 0, area = 0;
                    int sp = 0;
                    stack[sp++] = i;
                    labels[i] = label;

                    while (sp > 0)
                    {
                        int curr = stack[--sp];
                        int cy = curr / w;
                        int cx = curr % w;

                        if (cx < minX) minX = cx;
                        if (cx > maxX) maxX = cx;
                        if (cy < minY) minY = cy;
                        if (cy > maxY) maxY = cy;
                        area++;

                        if (cy > 0)
                        {
                            int n = curr - w;
                            if (bin[n] == 1 && labels[n] == 0) { labels[n] = label; stack[sp++] = n; }
                        }
                        if (cy < h - 1)
                        {
                            int n = curr + w;
                            if (bin[n] == 1 && labels[n] == 0) { labels[n] = label; stack[sp++] = n; }
                        }
                        if (cx > 0)
                        {
                            int n = curr - 1;
                            if (bin[n] == 1 && labels[n] == 0) { labels[n] = label; stack[sp++] = n; }
                        }
                        if (cx < w - 1)
                        {
                            int n = curr + 1;
                            if (bin[n] == 1 && labels[n] == 0) { labels[n] = label; stack[sp++] = n; }
                        }
                    }

                    int bw = maxX - minX + 1;
                    int bh = maxY - minY + 1;
                    blobs.Add(new BlobStats { Label = label, X = minX, Y = minY, W = bw, H = bh, Area = area, Density = (area * 100) / Math.Max(1, bw * bh) });
                    label++;
                }
            }

            bool[] validLabels = new bool[label];
            // With blob removal off the cap is one million pixels, so only components larger than
            // that are dropped by this rule.
            int maxBlobSize = s.RemoveBlobs ? s.MaxBlobSize : 1000000;
            var data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte* srcPtr = (byte*)data.Scan0;
            int stride = data.Stride;

            int densityLimit = 90;

            // Each blob writes only its own validLabels slot, and labels and pixel data are only
            // read here, which lets blobs be decided in parallel. Slot 0 stays false.
            Parallel.ForEach(blobs, blob =>
            {
                bool valid = true;
                if (blob.Area < 4) valid = false;
                // Drops components spanning more than 80% of the page width or height.
                if (blob.W > w * 0.8 || blob.H > h * 0.8) valid = false;
                if (blob.Area > maxBlobSize) valid = false;

                // Drops large, nearly solid, roughly square shapes. A 20x20 box holding 380 pixels
                // has density 95 and aspect 1 and is dropped, while a 100x4 rule line of 400
                // pixels has aspect 25 and stays.
                if (blob.Area > 100 && blob.Density > densityLimit)
                {
                    float ar = (float)blob.W / blob.H;
                    if (ar >= 0.33f && ar <= 3.0f) valid = false;
                }

                if (valid)
                {
                    // Stark gesättigte Farbzeichen bleiben im Hintergrund statt in der Maske.
                    long totalSat = 0;
                    int pxCount = 0;
                    for (int y = blob.Y; y < blob.Y + blob.H; y++)
                    {
                        byte* row = srcPtr + (y * stride);
                        int offset = y * w;
                        for (int x = blob.X; x < blob.X + blob.W; x++)
                        {
                            if (labels[offset + x] == blob.Label)
                            {
                                byte b = row[x * 3];
                                byte g = row[x * 3 + 1];
                                byte r = row[x * 3 + 2];
                                byte min = Math.Min(r, Math.Min(g, b));
                                byte max = Math.Max(r, Math.Max(g, b));
                                // Per-pixel saturation is the max channel minus the min, from 0 to
                                // 255. A red stroke at (200,40,40) scores 160, so with
                                // MaskSensitivity 60 it is dropped, while gray text scores near 0.
                                totalSat += (max - min);
                                pxCount++;
                            }
                        }
                    }
                    if (pxCount > 0)
                    {
                        double avgSat = (double)totalSat / pxCount;

                        if (avgSat > s.MaskSensitivity) valid = false;
                    }
                }

                validLabels[blob.Label] = valid;
            });

            src.UnlockBits(data);

            // Rebuilds the binary image from labels alone, so every pixel of a rejected component
            // ends up 0.
            byte[] cleanBin = new byte[w * h];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int idx = y * w + x;
                    int l = labels[idx];

                    if (l > 0 && validLabels[l])
                    {
                        cleanBin[idx] = 1;
                    }
                    else
                    {
                        cleanBin[idx] = 0;
                    }
                }
            });

            return cleanBin;
        }

        /// <summary>
        /// In 1bpp data a set bit selects palette entry 1 and a clear bit selects entry 0. Rows
        /// therefore start all set (white, padding included), and foreground pixels clear their
        /// bit.
        /// </summary>
        private static unsafe Bitmap To1bppBitmap(byte[] raw, int w, int h, float dpiX, float dpiY)
        {
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            bmp.SetResolution(dpiX, dpiY);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            int stride = data.Stride;
            byte* ptr = (byte*)data.Scan0;

            for (int y = 0; y < h; y++)
            {
                byte* row = ptr + (y * stride);
                for (int i = 0; i < stride; i++) row[i] = 255;
                for (int x = 0; x < w; x++)
                {
                    if (raw[y * w + x] == 1)
                    {
                        // Bits run most-significant first: x = 10 lands in byte 1, bit 5, mask
                        // 0x20.
                        int byteIdx = x / 8;
                        int bitIdx = 7 - (x % 8);
                        row[byteIdx] &= (byte)~(1 << bitIdx);
                    }
                }
            }

            bmp.UnlockBits(data);
            // Palette returns a copy, so the edited copy must be assigned back. With entry 0 black
            // and entry 1 white, cleared bits show as ink.
            ColorPalette p = bmp.Palette;
            p.Entries[0] = Color.Black;
            p.Entries[1] = Color.White;
            bmp.Palette = p;
            return bmp;
        }

        /// <summary>
        /// Binarizes globally without blob filtering: a pixel is dark when its integer luma is
        /// below threshold. The result uses the same black-on-white 1bpp layout as To1bppBitmap.
        /// </summary>
        public static unsafe Bitmap ConvertTo1bpp(Bitmap src, int threshold)
        {
            int w = src.Width;
            int h = src.Height;
            Bitmap dst = new Bitmap(w, h, PixelFormat.Format1bppIndexed);
            dst.SetResolution(src.HorizontalResolution, src.VerticalResolution);

            var srcData = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var dstData = dst.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            int srcStride = srcData.Stride;
            int dstStride = dstData.Stride;

            byte* sPtr = (byte*)srcData.Scan0;
            byte* dPtr = (byte*)dstData.Scan0;

            Parallel.For(0, h, y =>
            {
                byte* rowS = sPtr + (y * srcStride);
                byte* rowD = dPtr + (y * dstStride);
                for (int i = 0; i < dstStride; i++) rowD[i] = 255;

                for (int x = 0; x < w; x++)
                {
                    byte b = rowS[x * 3];
                    byte g = rowS[x * 3 + 1];
                    byte r = rowS[x * 3 + 2];

                    bool isDark = false;
                    // Luma never falls below the smallest channel, so when all three channels are
                    // at or above threshold the pixel cannot be dark and the luma step is skipped.
                    // Example with threshold 128: (200,100,100) passes this test but has luma 129,
                    // so it stays white.
                    if (r < threshold || g < threshold || b < threshold)
                    {
                        int gray = (r * 299 + g * 587 + b * 114) / 1000;
                        if (gray < threshold) isDark = true;
                    }

                    if (isDark)
                    {
                        int byteIdx = x / 8;
                        int bitIdx = 7 - (x % 8);
                        rowD[byteIdx] &= (byte)~(1 << bitIdx);
                    }
                }
            });

            src.UnlockBits(srcData);
            dst.UnlockBits(dstData);

            ColorPalette p = dst.Palette;
            p.Entries[0] = Color.Black;
            p.Entries[1] = Color.White;
            dst.Palette = p;
            return dst;
        }
    }
}

/*
 * Turns a bitmap into per-color vector layers. ImageMagick first despeckles the image and
 * quantizes it to at most maxColors without dithering. The result is read back through a BMP into
 * a System.Drawing bitmap. If that bitmap is palette-based, each palette entry that is not
 * near-white or transparent becomes a 1-bit mask, which PotraceRunner.TraceToPdf traces into a PDF
 * path. The list is empty when the decoded bitmap is not indexed or no entry yields a path.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using ImageMagick;

namespace CustomMrcCompressor
{
    public static class VectorizationEngine
    {
        /// <summary>
        /// PdfPath is what PotraceRunner.TraceToPdf returned for one palette color, and Color is
        /// that palette entry.
        /// </summary>
        public struct VectorLayer
        {
            public string PdfPath;
            public Color Color;
        }

        public static List<VectorLayer> VectorizeImage(Bitmap src, int maxColors)
        {
            List<VectorLayer> result = new List<VectorLayer>();

            using (MemoryStream ms = new MemoryStream())
            {
                // The bitmap reaches ImageMagick through an in-memory BMP copy.
                src.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                using (MagickImage image = new MagickImage(ms))
                {
                    image.Despeckle();

                    var settings = new QuantizeSettings
                    {
                        Colors = (uint)maxColors,
                        DitherMethod = DitherMethod.No,
                        TreeDepth = 0
                    };
                    // Without dithering, each region becomes one flat palette color, which the
                    // per-color masks below rely on.
                    image.Quantize(settings);

                    using (MemoryStream outMs = new MemoryStream())
                    {
                        image.Write(outMs, MagickFormat.Bmp);
                        outMs.Position = 0;
                        using (Bitmap indexedBmp = new Bitmap(outMs))
                        {
                            // Only a palette-based result can be split by index; otherwise the
                            // empty list is returned.
                            if ((indexedBmp.PixelFormat & PixelFormat.Indexed) != 0)
                            {
                                result = ProcessIndexedBitmap(indexedBmp);
                            }
                            else
                            {
                                Logger.Log("[Vectorization] Failed to get Indexed Bitmap. Skipping vectorization.");
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only 8bpp, 4bpp and 1bpp layouts are decoded. Any other indexed format is read as 4bpp.
        /// </summary>
        private static unsafe List<VectorLayer> ProcessIndexedBitmap(Bitmap indexed)
        {
            List<VectorLayer> outLayers = new List<VectorLayer>();
            ColorPalette palette = indexed.Palette;
            int w = indexed.Width;
            int h = indexed.Height;

            bool[] isBg = new bool[palette.Entries.Length];
            for (int i = 0; i < palette.Entries.Length; i++)
            {
                Color c = palette.Entries[i];
                // Near-white entries (every channel above 230) and nearly transparent ones are
                // skipped: (240,235,250) counts as background, but (240,220,250) does not.
                if (c.R > 230 && c.G > 230 && c.B > 230) isBg[i] = true;
                if (c.A < 10) isBg[i] = true;
            }

            var rect = new Rectangle(0, 0, w, h);
            // The source stays locked across all palette entries and is unlocked once after the
            // loop.
            var srcData = indexed.LockBits(rect, ImageLockMode.ReadOnly, indexed.PixelFormat);

            for (int i = 0; i < palette.Entries.Length; i++)
            {
                if (isBg[i]) continue;

                Color c = palette.Entries[i];
                // Formatted as #RRGGBB, so (255,0,128) becomes #FF0080.
                string colorHex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";

                // Each entry rescans the whole image, so the work grows with palette size times
                // pixel count.
                using (Bitmap binBmp = new Bitmap(w, h, PixelFormat.Format1bppIndexed))
                {
                    var dstData = binBmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

                    byte* srcPtr = (byte*)srcData.Scan0;
                    byte* dstPtr = (byte*)dstData.Scan0;
                    int srcStride = srcData.Stride;
                    int dstStride = dstData.Stride;
                    bool is8bpp = indexed.PixelFormat == PixelFormat.Format8bppIndexed;
                    bool is1bpp = indexed.PixelFormat == PixelFormat.Format1bppIndexed;

                    Parallel.For(0, h, y =>
                    {
                        byte* rowS = srcPtr + (y * srcStride);
                        byte* rowD = dstPtr + (y * dstStride);

                        // Every mask row starts white, and only pixels of entry i are cleared to
                        // black.
                        for (int k = 0; k < dstStride; k++) rowD[k] = 255;

                        for (int x = 0; x < w; x++)
                        {
                            int pIdx = 0;
                            if (is8bpp) pIdx = rowS[x];
                            else if (is1bpp) pIdx = (rowS[x / 8] >> (7 - (x % 8))) & 1;
                            else
                            {
                                int bIdx = x / 2;
                                byte pxVal = rowS[bIdx];
                                // Two pixels share each byte, high nibble first: x = 5 reads the
                                // low nibble of byte 2.
                                if (x % 2 == 0) pIdx = (pxVal >> 4) & 0x0F;
                                else pIdx = pxVal & 0x0F;
                            }

                            if (pIdx == i)
                            {
                                int byteIdx = x / 8;
                                int bitIdx = 7 - (x % 8);
                                rowD[byteIdx] &= (byte)~(1 << bitIdx);
                            }
                        }
                    });

                    binBmp.UnlockBits(dstData);

                    // The mask is traced after it is unlocked and is disposed when the using block
                    // ends; a null path adds no layer.
                    string pdfPath = PotraceRunner.TraceToPdf(binBmp, colorHex, 2);

                    if (pdfPath != null)
                    {
                        outLayers.Add(new VectorLayer { PdfPath = pdfPath, Color = c });
                    }
                }
            }

            indexed.UnlockBits(srcData);
            return outLayers;
        }
    }
}

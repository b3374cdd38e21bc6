/*
 * Draws the test input images and reads the structure of the PDFs the engine writes. Text and
 * Photo draw a 600 × 400 page at 150 dpi through Save into a shared temporary folder. Convert runs
 * one conversion into memory. XObjects, Masks and Backgrounds let the tests find the images a page
 * draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CustomMrcCompressor;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

// The tests share the saved profiles, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MrcCompressor.Tests
{
    /// <summary>
    /// Page images made for the tests, and a look into the PDFs the engine writes.
    /// </summary>
    public static class Pages
    {
        /// <summary>
        /// A folder unique to this process, named from a fresh GUID and shared by every test in it.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "mrc_tests_" + Guid.NewGuid().ToString("N"));

        static Pages()
        {
            // As in Program.Main, the engine loads Magick.NET before System.Drawing is used.
            MrcEngine.LoadConfiguration();
            Directory.CreateDirectory(Dir);
        }

        /// <summary>Black and coloured lines of text on white paper, 150 dpi.</summary>
        public static string Text(string name = "text.png")
        {
            return Save(name, g =>
            {
                using (var font = new Font(FontFamily.GenericSansSerif, 28, GraphicsUnit.Pixel))
                {
                    // Six lines from y = 40 to y = 290, 50 pixels apart, and the red line at 350
                    // all fit inside the 400-pixel height.
                    for (int i = 0; i < 6; i++) g.DrawString("Sehr geehrte Damen und Herren", font, Brushes.Black, 30, 40 + i * 50);
                    g.DrawString("Rote Zeile", font, Brushes.DarkRed, 30, 350);
                }
            });
        }

        /// <summary>A page filled with colour clouds like a photo, 150 dpi.</summary>
        public static string Photo(string name = "photo.png")
        {
            // A fixed seed draws the same photo on every call, so the results repeat between runs.
            var random = new Random(1);
            return Save(name, g =>
            {
                // Alpha 90 makes the 400 ellipses translucent, so overlaps blend into many
                // colours, and offsets from -50 let some of them cross the left and top edges.
                for (int i = 0; i < 400; i++)
                    using (var b = new SolidBrush(Color.FromArgb(90, random.Next(256), random.Next(256), random.Next(256))))
                        g.FillEllipse(b, random.Next(-50, 600), random.Next(-50, 400), random.Next(20, 120), random.Next(20, 120));
            });
        }

        private static string Save(string name, Action<Graphics> draw)
        {
            string path = Path.Combine(Dir, name);
            using (var bmp = new Bitmap(600, 400, PixelFormat.Format24bppRgb))
            {
                bmp.SetResolution(150, 150);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    draw(g);
                }
                bmp.Save(path, ImageFormat.Png);
            }
            // libgdiplus writes no resolution into a PNG.
            using (var img = new MagickImage(path))
            {
                // Setting the density again gives the engine 150 dpi, and the page sizes the
                // conversion tests check depend on it.
                img.Density = new Density(150, 150, DensityUnit.PixelsPerInch);
                img.Write(path);
            }
            return path;
        }

        /// <summary>
        /// The layer value passes through: 0 gives the whole page, 1 only the mask and 2 only the
        /// background.
        /// </summary>
        public static byte[] Convert(string file, MrcSettings s, int layer = 0)
        {
            using (var ms = new MemoryStream())
            {
                MrcEngine.ConvertToMrcStream(file, ms, s, layer);
                return ms.ToArray();
            }
        }

        public static int DarkPixels(Bitmap bmp)
        {
            int dark = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).GetBrightness() < 0.3f) dark++;
            return dark;
        }

        public static PdfDocument Open(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);

        /// <summary>The XObjects that a page draws: images and forms.</summary>
        public static List<PdfDictionary> XObjects(PdfPage page)
        {
            var xobjects = page.Resources.Elements.GetDictionary("/XObject");
            // A page that draws nothing has no /XObject entry and gives an empty list.
            if (xobjects == null) return new List<PdfDictionary>();
            // Each entry is followed through its indirect reference to the dictionary it names.
            return xobjects.Elements.Keys.Select(k => (PdfDictionary)((PdfReference)xobjects.Elements[k]).Value).ToList();
        }

        /// <summary>
        /// A stencil mask is an image with /ImageMask set to true: one bit per pixel, painted in
        /// one fill colour.
        /// </summary>
        public static List<PdfDictionary> Masks(PdfPage page) => XObjects(page).Where(x => x.Elements.GetBoolean("/ImageMask")).ToList();

        /// <summary>
        /// Any image that is not a stencil counts as a background, and forms are left out.
        /// </summary>
        public static List<PdfDictionary> Backgrounds(PdfPage page) =>
            XObjects(page).Where(x => x.Elements.GetName("/Subtype") == "/Image" && !x.Elements.GetBoolean("/ImageMask")).ToList();
    }
}

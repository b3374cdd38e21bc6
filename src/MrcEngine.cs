using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CustomMrcCompressor
{
    /// <summary>
    /// The saved configuration: the global Auto threshold and one settings profile per mode.
    /// </summary>
    public class MrcConfig
    {
        public float AutoThresholdPercent { get; set; } = 10f;
        public MrcSettings TextProfile { get; set; } = new MrcSettings { Mode = ProcessingMode.TextOptimized, BgDownscale = 4, BgQuality = 30, PosterizationLevels = 16 };
        public MrcSettings ImageProfile { get; set; } = new MrcSettings { Mode = ProcessingMode.ImageOptimized, BgDownscale = 2, BgQuality = 40, PosterizationLevels = 64, Jp2ColorDepth = -1 };
        public MrcSettings TextProfile2 { get; set; } = new MrcSettings { Mode = ProcessingMode.TextOptimized2, BgDownscale = 6, BgQuality = 25, PosterizationLevels = 8, Jp2ColorDepth = 16 };
        public MrcSettings ImageProfile2 { get; set; } = new MrcSettings { Mode = ProcessingMode.ImageOptimized2, BgDownscale = 1, BgQuality = 45, PosterizationLevels = 128, Jp2ColorDepth = -1 };
    }

    /// <summary>
    /// Turns page images into MRC PDFs: a 1-bit text mask painted over a downscaled JPEG 2000
    /// background. Also holds the saved configuration.
    /// </summary>
    public static class MrcEngine
    {
        public static MrcConfig GlobalConfig { get; private set; } = new MrcConfig();

        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MrcConfig.xml");
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        static MrcEngine()
        {
            // Magick.NET's native library bundles its own glib, cairo and fontconfig. Under Mono it
            // must be bound to its own copies before System.Drawing loads libgdiplus (else the
            // process aborts), and must not hand them to libgdiplus (else the window crashes):
            // it is opened first with deep binding, libgdiplus next, and Magick.NET after that.
            // Program.Main touches this class first.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
                dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"libMagick.Native-Q8-{arch}.dll.so"), 1 | 8); // RTLD_LAZY | RTLD_DEEPBIND
                using (new Bitmap(1, 1)) { }
            }
            MagickNET.Initialize();
        }

        public static void LoadConfiguration()
        {
            GlobalConfig = new MrcConfig();
            if (!File.Exists(ConfigPath)) return;
            try
            {
                using (var f = File.OpenRead(ConfigPath))
                    GlobalConfig = (MrcConfig)new XmlSerializer(typeof(MrcConfig)).Deserialize(f);
            }
            catch (Exception ex)
            {
                Logger.Error("Konfiguration nicht lesbar, Standardwerte werden verwendet", ex);
            }
        }

        public static void SaveConfiguration()
        {
            using (var f = File.Create(ConfigPath))
                new XmlSerializer(typeof(MrcConfig)).Serialize(f, GlobalConfig);
        }

        /// <summary>
        /// Copies the tuning of the mode's saved profile into s. Mode, the Auto threshold and the
        /// PDF/A choice stay as they are; Auto has no profile and changes nothing.
        /// </summary>
        public static void ApplySettingsForMode(MrcSettings s, ProcessingMode mode)
        {
            MrcSettings p = mode == ProcessingMode.TextOptimized ? GlobalConfig.TextProfile
                : mode == ProcessingMode.ImageOptimized ? GlobalConfig.ImageProfile
                : mode == ProcessingMode.TextOptimized2 ? GlobalConfig.TextProfile2
                : mode == ProcessingMode.ImageOptimized2 ? GlobalConfig.ImageProfile2
                : null;
            if (p == null) return;

            var keepMode = s.Mode;
            var keepThreshold = s.AutoDetectionThresholdPercent;
            var keepPdfA = s.CreatePdfA;
            foreach (var prop in typeof(MrcSettings).GetProperties())
                prop.SetValue(s, prop.GetValue(p));
            s.Mode = keepMode;
            s.AutoDetectionThresholdPercent = keepThreshold;
            s.CreatePdfA = keepPdfA;
        }

        /// <summary>
        /// Returns ImageOptimized where the share of picture-like pixels, neither paper nor text
        /// ink, is above percent, else TextOptimized.
        /// </summary>
        public static ProcessingMode DetectContentMode(Bitmap page, float percent)
        {
            byte[] bgr = ReadBgr(page);
            long picture = 0;
            for (int p = 0; p < bgr.Length; p += 3)
            {
                int lum = Luma(bgr, p), sat = Sat(bgr, p);
                bool paper = lum >= 180 && sat < 40;
                bool ink = lum < 110 && sat < 60;
                if (!paper && !ink) picture++;
            }
            double share = picture * 100.0 / Math.Max(1, bgr.Length / 3);
            return share > percent ? ProcessingMode.ImageOptimized : ProcessingMode.TextOptimized;
        }

        /// <summary>
        /// Writes a one-page PDF of the image. layer: 0 = the whole MRC page, 1 = the mask alone,
        /// 2 = the background alone.
        /// </summary>
        public static void ConvertToMrcStream(string file, Stream output, MrcSettings s, int layer)
        {
            using (var doc = NewDocument(s))
            using (var page = new Bitmap(file))
            {
                AddPage(doc, page, s, layer);
                Save(doc, output, s.CreatePdfA);
            }
        }

        /// <summary>
        /// Writes one PDF with a page per input. In Auto mode each page gets the profile of its
        /// detected mode; otherwise s is used as it is.
        /// </summary>
        public static void ConvertBatchToMrc(List<string> inputs, string output, MrcSettings s)
        {
            using (var doc = NewDocument(s))
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    using (var page = new Bitmap(inputs[i]))
                    {
                        MrcSettings pageSettings = s;
                        if (s.Mode == ProcessingMode.Auto)
                        {
                            ProcessingMode detected = DetectContentMode(page, s.AutoDetectionThresholdPercent);
                            pageSettings = s.Clone();
                            ApplySettingsForMode(pageSettings, detected);
                            Logger.Log($"Seite {i + 1}: Auto-Detect {detected}");
                        }
                        AddPage(doc, page, pageSettings, 0);
                    }
                    Logger.Log($"Seite {i + 1}/{inputs.Count} fertig: {inputs[i]}");
                }
                using (var f = File.Create(output)) Save(doc, f, s.CreatePdfA);
            }
        }

        private static PdfDocument NewDocument(MrcSettings s)
        {
            var doc = new PdfDocument();
            doc.Info.Creator = "MRC Kompressor";
            // Under Mono PDFsharp's own Flate streams come out truncated, so it compresses none.
            doc.Options.NoCompression = true;
            doc.Options.CompressContentStreams = false;
            if (s.CreatePdfA)
            {
                // PDFsharp adds the XMP metadata and the sRGB output intent.
                doc.SetPdfA();
                doc.Version = 14;
            }
            return doc;
        }

        private static void Save(PdfDocument doc, Stream output, bool pdfA)
        {
            if (!pdfA)
            {
                doc.Save(output, false);
                return;
            }
            // PDFsharp names conformance A, but the pages are not tagged: the file is PDF/A-1b.
            // The replacement has the same length, so the file's offsets stay valid.
            var latin1 = Encoding.GetEncoding(28591);
            using (var ms = new MemoryStream())
            {
                doc.Save(ms, false);
                byte[] bytes = latin1.GetBytes(latin1.GetString(ms.ToArray())
                    .Replace("<pdfaid:conformance>A</pdfaid:conformance>", "<pdfaid:conformance>B</pdfaid:conformance>"));
                output.Write(bytes, 0, bytes.Length);
            }
        }

        private static void AddPage(PdfDocument doc, Bitmap src, MrcSettings s, int layer)
        {
            int w = src.Width, h = src.Height;
            // Images without usable resolution are taken as 96 dpi, as in MainForm.SetZoom.
            double dpiX = src.HorizontalResolution < 1 ? 96 : src.HorizontalResolution;
            double dpiY = src.VerticalResolution < 1 ? 96 : src.VerticalResolution;
            double wPt = w * 72.0 / dpiX, hPt = h * 72.0 / dpiY;

            PdfPage page = doc.AddPage();
            page.Width = XUnit.FromPoint(wPt);
            page.Height = XUnit.FromPoint(hPt);

            byte[] bgr = ReadBgr(src);
            bool[] ink;
            using (Bitmap mask = SegmentationEngine.CreateMask(src, s)) ink = ReadMask(mask);

            var layers = s.VectorizeBackground ? TraceTextLayer(bgr, ink, w, h, s) : new List<VectorizationEngine.VectorLayer>();
            try
            {
                bool keepVector = layers.Count > 0 && s.KeepVector;
                bool bake = layers.Count > 0 && !keepVector && s.BakeVectorToBackground;
                byte[] traced = null;
                if (layers.Count > 0 && !keepVector)
                {
                    using (Bitmap rendered = RenderLayers(layers, w, h))
                    {
                        rendered.SetResolution((float)dpiX, (float)dpiY);
                        if (bake) traced = ReadBgr(rendered);
                        else using (Bitmap mask = SegmentationEngine.ConvertTo1bpp(rendered, 128)) ink = ReadMask(mask);
                    }
                }

                var ops = new StringBuilder();
                if (layer != 1)
                {
                    using (var bg = BuildBackground(bgr, ink, w, h, s, traced, out Rectangle box))
                    {
                        if (bg != null)
                        {
                            var img = AddImage(page, "/MrcBg", bg.ToByteArray(s.CreatePdfA ? MagickFormat.Jpeg : MagickFormat.Jp2),
                                (int)bg.Width, (int)bg.Height, s.CreatePdfA ? "/DCTDecode" : "/JPXDecode");
                            if (s.CreatePdfA)
                            {
                                img.Elements.SetName("/ColorSpace", "/DeviceRGB");
                                img.Elements.SetInteger("/BitsPerComponent", 8);
                            }
                            ops.AppendFormat(Inv, "q {0:0.###} 0 0 {1:0.###} {2:0.###} {3:0.###} cm /MrcBg Do Q\n",
                                box.Width * 72.0 / dpiX, box.Height * 72.0 / dpiY, box.X * 72.0 / dpiX, (h - box.Bottom) * 72.0 / dpiY);
                        }
                    }
                }
                if (layer != 2 && !keepVector && !bake)
                {
                    // Stencil mask in CCITT Group 4. Magick.NET codes the text as white runs, so
                    // BlackIs1 makes it a 0 sample, which is painted in the fill colour.
                    byte[] gray = new byte[w * h];
                    for (int i = 0; i < gray.Length; i++) gray[i] = ink[i] ? (byte)0 : (byte)255;
                    byte[] g4;
                    using (var m = new MagickImage())
                    {
                        m.ReadPixels(gray, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, "I"));
                        g4 = m.ToByteArray(MagickFormat.Group4);
                    }
                    var img = AddImage(page, "/MrcMask", g4, w, h, "/CCITTFaxDecode");
                    var parms = new PdfDictionary(doc);
                    parms.Elements.SetInteger("/K", -1);
                    parms.Elements.SetInteger("/Columns", w);
                    parms.Elements.SetInteger("/Rows", h);
                    parms.Elements.SetBoolean("/BlackIs1", true);
                    img.Elements["/DecodeParms"] = parms;
                    img.Elements.SetBoolean("/ImageMask", true);
                    img.Elements.SetInteger("/BitsPerComponent", 1);
                    ops.AppendFormat(Inv, "q 0 g {0:0.###} 0 0 {1:0.###} 0 0 cm /MrcMask Do Q\n", wPt, hPt);
                }
                if (layer != 2 && keepVector) AddVectorLayers(page, layers, wPt, hPt, ops);
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops.ToString()));
            }
            finally
            {
                foreach (var l in layers) File.Delete(l.PdfPath);
            }
        }

        private static PdfDictionary AddImage(PdfPage page, string name, byte[] data, int w, int h, string filter)
        {
            var img = new PdfDictionary(page.Owner);
            img.Elements.SetName("/Type", "/XObject");
            img.Elements.SetName("/Subtype", "/Image");
            img.Elements.SetInteger("/Width", w);
            img.Elements.SetInteger("/Height", h);
            img.Elements.SetName("/Filter", filter);
            img.CreateStream(data);
            AddXObject(page, name, img);
            return img;
        }

        private static void AddXObject(PdfPage page, string name, PdfDictionary xobject)
        {
            page.Owner.Internals.AddObject(xobject);
            var xobjects = page.Resources.Elements.GetDictionary("/XObject");
            if (xobjects == null)
            {
                xobjects = new PdfDictionary(page.Owner);
                page.Resources.Elements["/XObject"] = xobjects;
            }
            xobjects.Elements[name] = xobject.Reference;
        }

        /// <summary>
        /// Places each traced PDF, in its own colour, as a form over the whole page area. The
        /// traced page's content stream is taken over as it is, still compressed.
        /// </summary>
        private static void AddVectorLayers(PdfPage page, List<VectorizationEngine.VectorLayer> layers, double wPt, double hPt, StringBuilder ops)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                using (var traced = PdfReader.Open(layers[i].PdfPath, PdfDocumentOpenMode.Import))
                {
                    PdfPage tracedPage = traced.Pages[0];
                    PdfDictionary content = tracedPage.Elements.GetDictionary("/Contents");
                    double tw = tracedPage.Width.Point, th = tracedPage.Height.Point;

                    var form = new PdfDictionary(page.Owner);
                    form.Elements.SetName("/Type", "/XObject");
                    form.Elements.SetName("/Subtype", "/Form");
                    form.Elements["/BBox"] = new PdfArray(page.Owner, new PdfReal(0), new PdfReal(0), new PdfReal(tw), new PdfReal(th));
                    form.Elements["/Resources"] = new PdfDictionary(page.Owner);
                    if (content.Elements["/Filter"] != null) form.Elements.SetName("/Filter", content.Elements.GetName("/Filter"));
                    form.CreateStream(content.Stream.Value);
                    AddXObject(page, "/MrcVec" + i, form);
                    ops.AppendFormat(Inv, "q {0:0.#####} 0 0 {1:0.#####} 0 0 cm /MrcVec{2} Do Q\n", wPt / tw, hPt / th, i);
                }
            }
        }

        /// <summary>
        /// Traces the text layer (the page's pixels under the mask, white elsewhere) into one PDF
        /// per colour. An empty list means the page is made without vectorization.
        /// </summary>
        private static List<VectorizationEngine.VectorLayer> TraceTextLayer(byte[] bgr, bool[] ink, int w, int h, MrcSettings s)
        {
            byte[] text = new byte[bgr.Length];
            for (int i = 0; i < ink.Length; i++)
                for (int c = 0; c < 3; c++) text[i * 3 + c] = ink[i] ? bgr[i * 3 + c] : (byte)255;

            var layers = new List<VectorizationEngine.VectorLayer>();
            try
            {
                using (Bitmap bmp = ToBitmap(text, w, h)) layers = VectorizationEngine.VectorizeImage(bmp, s.PosterizationLevels);
            }
            catch (Exception ex)
            {
                Logger.Error("[Vectorization] Fehlgeschlagen", ex);
            }
            if (layers.Count == 0) Logger.Log("[Vectorization] Keine Vektoren erzeugt, Seite wird ohne Vektorisierung erstellt.");
            return layers;
        }

        /// <summary>
        /// Renders the traced layers together onto white at w x h pixels with PDFium.
        /// </summary>
        private static Bitmap RenderLayers(List<VectorizationEngine.VectorLayer> layers, int w, int h)
        {
            using (var doc = NewDocument(new MrcSettings()))
            using (var ms = new MemoryStream())
            {
                PdfPage page = doc.AddPage();
                page.Width = XUnit.FromPoint(w);
                page.Height = XUnit.FromPoint(h);
                var ops = new StringBuilder();
                AddVectorLayers(page, layers, w, h, ops);
                page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops.ToString()));
                doc.Save(ms, false);
                using (var pdf = PdfiumViewer.PdfDocument.Load(ms)) return pdf.Render(0, w, h);
            }
        }

        /// <summary>
        /// The page with the text taken out, bleached and tuned, or null where nothing but white
        /// paper is left. box is the part of the page that the image covers, in pixels.
        /// </summary>
        private static MagickImage BuildBackground(byte[] bgr, bool[] ink, int w, int h, MrcSettings s, byte[] baked, out Rectangle box)
        {
            byte[] bg = (byte[])bgr.Clone();
            FillSilhouette(bg, ink, w, h, s);

            // Bleaching: light pixels become paper unless they are coloured enough to count as
            // graphics; a higher BgSensitivity keeps more of them.
            int keepSat = (200 - s.BgSensitivity) * 255 / 200;
            for (int p = 0; p < bg.Length; p += 3)
                if (Luma(bg, p) >= s.BgWhiteThreshold && Sat(bg, p) <= keepSat) bg[p] = bg[p + 1] = bg[p + 2] = 255;

            // Baked vectors replace the background wherever they are not white.
            if (baked != null)
                for (int p = 0; p < bg.Length; p += 3)
                    if (Luma(baked, p) < 250) { bg[p] = baked[p]; bg[p + 1] = baked[p + 1]; bg[p + 2] = baked[p + 2]; }

            if (!string.IsNullOrEmpty(s.WatermarkText)) DrawWatermark(bg, w, h, s.WatermarkText);

            box = new Rectangle(0, 0, w, h);
            if (s.UseSmartCropping)
            {
                Rectangle content = ContentBox(bg, w, h);
                if (content.IsEmpty) return null;
                long saved = 100L * (w * (long)h - content.Width * (long)content.Height) / (w * (long)h);
                if (saved >= s.CroppingMinSavings) box = content;
            }

            var img = new MagickImage();
            img.ReadPixels(bg, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.BGR));
            if (box.Width != w || box.Height != h)
            {
                img.Crop(new MagickGeometry(box.X, box.Y, (uint)box.Width, (uint)box.Height));
                img.ResetPage();
            }
            // Baked text keeps the full resolution.
            int scale = baked != null ? 1 : Math.Max(1, s.BgDownscale);
            if (scale > 1) img.Resize(Math.Max(1u, img.Width / (uint)scale), Math.Max(1u, img.Height / (uint)scale));
            if (s.Saturation != 1f) img.Modulate(new Percentage(100), new Percentage(s.Saturation * 100), new Percentage(100));
            if (s.BlurStrength > 0) img.Blur(0, s.BlurStrength);
            if (s.Sharpen > 0) img.Sharpen(0, s.Sharpen / 4.0);
            if (s.EdgeEnhance > 0) img.UnsharpMask(0, 1.5, s.EdgeEnhance / 10.0, 0);
            if (s.UseChromaSubsampling)
            {
                // Colour detail at about half resolution; Y is the first channel in YCbCr.
                img.ColorSpace = ColorSpace.YCbCr;
                img.Blur(0, 1.0, Channels.Green | Channels.Blue);
                img.ColorSpace = ColorSpace.sRGB;
            }
            img.Posterize(s.PosterizationLevels);
            if (s.Jp2ColorDepth > 0) img.Quantize(new QuantizeSettings { Colors = (uint)s.Jp2ColorDepth, DitherMethod = DitherMethod.No });
            img.Quality = (uint)Math.Max(1, Math.Min(100, s.BgQuality));
            img.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", s.UseChromaSubsampling ? "2x2" : "1x1");
            img.ColorType = ColorType.TrueColor;
            return img;
        }

        /// <summary>
        /// Fills the glyphs and their outline (2 px around the mask) with the paper colour of their
        /// 32 px block, so no ghost of the text stays. Outline pixels that are lighter than
        /// EdgeBgLumThreshold or more saturated than EdgeBgSatThreshold percent are kept.
        /// </summary>
        private static void FillSilhouette(byte[] bg, bool[] ink, int w, int h, MrcSettings s)
        {
            const int R = 2, B = 32;
            bool[] row = new bool[ink.Length], near = new bool[ink.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int d = -R; d <= R && !row[y * w + x]; d++)
                        row[y * w + x] = x + d >= 0 && x + d < w && ink[y * w + x + d];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int d = -R; d <= R && !near[y * w + x]; d++)
                        near[y * w + x] = y + d >= 0 && y + d < h && row[(y + d) * w + x];

            int bw = (w + B - 1) / B, bh = (h + B - 1) / B;
            long[] sum = new long[bw * bh * 3];
            int[] count = new int[bw * bh];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, p = i * 3, b = (y / B) * bw + x / B;
                    if (near[i] || Luma(bg, p) < s.EdgeBgLumThreshold) continue;
                    for (int c = 0; c < 3; c++) sum[b * 3 + c] += bg[p + c];
                    count[b]++;
                }

            int satLimit = s.EdgeBgSatThreshold * 255 / 100;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, p = i * 3, b = (y / B) * bw + x / B;
                    if (!near[i]) continue;
                    if (!ink[i] && (Luma(bg, p) >= s.EdgeBgLumThreshold || Sat(bg, p) > satLimit)) continue;
                    for (int c = 0; c < 3; c++) bg[p + c] = count[b] > 0 ? (byte)(sum[b * 3 + c] / count[b]) : (byte)255;
                }
        }

        private static void DrawWatermark(byte[] bg, int w, int h, string text)
        {
            using (var mark = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(mark))
                using (var font = new Font(FontFamily.GenericSansSerif, h / 20f, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.FromArgb(150, 150, 150)))
                {
                    g.Clear(Color.White);
                    g.TranslateTransform(w / 2f, h / 2f);
                    g.RotateTransform(-45);
                    SizeF size = g.MeasureString(text, font);
                    g.DrawString(text, font, brush, -size.Width / 2, -size.Height / 2);
                }
                byte[] m = ReadBgr(mark);
                for (int i = 0; i < bg.Length; i++) bg[i] = Math.Min(bg[i], m[i]);
            }
        }

        /// <summary>
        /// The smallest box holding every pixel that is not white; empty for a white page.
        /// </summary>
        private static Rectangle ContentBox(byte[] bg, int w, int h)
        {
            int minX = w, minY = h, maxX = -1, maxY = -1;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * 3;
                    if (bg[p] >= 245 && bg[p + 1] >= 245 && bg[p + 2] >= 245) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            return maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        }

        private static int Luma(byte[] bgr, int p) => (bgr[p + 2] * 299 + bgr[p + 1] * 587 + bgr[p] * 114) / 1000;

        private static int Sat(byte[] bgr, int p) =>
            Math.Max(bgr[p], Math.Max(bgr[p + 1], bgr[p + 2])) - Math.Min(bgr[p], Math.Min(bgr[p + 1], bgr[p + 2]));

        /// <summary>
        /// The pixels as tightly packed B, G, R bytes.
        /// </summary>
        private static byte[] ReadBgr(Bitmap src)
        {
            int w = src.Width, h = src.Height;
            byte[] bgr = new byte[w * h * 3];
            var data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, bgr, y * w * 3, w * 3);
            src.UnlockBits(data);
            return bgr;
        }

        private static Bitmap ToBitmap(byte[] bgr, int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            for (int y = 0; y < h; y++) Marshal.Copy(bgr, y * w * 3, data.Scan0 + y * data.Stride, w * 3);
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>
        /// True where a 1bpp mask holds palette index 0, black.
        /// </summary>
        private static bool[] ReadMask(Bitmap mask)
        {
            int w = mask.Width, h = mask.Height;
            bool[] ink = new bool[w * h];
            var data = mask.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
            byte[] row = new byte[data.Stride];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                for (int x = 0; x < w; x++) ink[y * w + x] = (row[x / 8] & (0x80 >> (x % 8))) == 0;
            }
            mask.UnlockBits(data);
            return ink;
        }
    }
}

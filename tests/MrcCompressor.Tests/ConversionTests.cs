/*
 * Runs whole conversions and inspects the PDF that comes out: its page size, its mask and
 * background images, their filters and the PDF/A marks. Some tests call the program's entry point
 * with command-line arguments, and others call the engine directly. Some tests also save profiles
 * to the engine's configuration file, so Dispose deletes that file and reloads after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CustomMrcCompressor;
using ImageMagick;
using PdfSharp.Pdf.IO;
using Xunit;

namespace MrcCompressor.Tests
{
    public class ConversionTests : IDisposable
    {
        public void Dispose()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MrcConfig.xml"));
            MrcEngine.LoadConfiguration();
        }

        private static string Out => Path.Combine(Pages.Dir, "out.pdf");

        /// <summary>Runs the program's own Main, as the command line does, and reads Out.</summary>
        private static byte[] RunProgram(params string[] args)
        {
            string text = Pages.Text(), photo = Pages.Photo();
            // The words "text" and "photo" stand for freshly drawn input images, and other
            // arguments pass unchanged.
            for (int i = 0; i < args.Length; i++) args[i] = args[i] == "text" ? text : args[i] == "photo" ? photo : args[i];
            // The old output is deleted first, so a run that writes nothing fails at the read
            // below instead of passing on a stale file.
            File.Delete(Out);
            // Main takes one string array, so the whole array is the single element of the
            // reflection argument list.
            typeof(MrcEngine).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return File.ReadAllBytes(Out);
        }

        [Fact]
        public void CommandLineWritesOneMrcPagePerInput()
        {
            var doc = Pages.Open(RunProgram("text", "photo", Out));

            Assert.Equal(2, doc.PageCount);
            foreach (var page in doc.Pages)
            {
                // 600 x 400 px at 150 dpi
                Assert.Equal(288, page.Width.Point, 1);
                Assert.Equal(192, page.Height.Point, 1);
                Assert.Single(Pages.Masks(page));
                // Each page carries one stencil mask and one background image compressed as JPEG
                // 2000.
                Assert.Equal("/JPXDecode", Assert.Single(Pages.Backgrounds(page)).Elements.GetName("/Filter"));
            }
        }

        [Fact]
        public void LayersShowTheWholePageTheMaskOrTheBackground()
        {
            var s = new MrcSettings { Mode = ProcessingMode.TextOptimized };
            var whole = Pages.Open(Pages.Convert(Pages.Text(), s, 0)).Pages[0];
            var mask = Pages.Open(Pages.Convert(Pages.Text(), s, 1)).Pages[0];
            var background = Pages.Open(Pages.Convert(Pages.Text(), s, 2)).Pages[0];

            Assert.Single(Pages.Masks(whole));
            Assert.Single(Pages.Backgrounds(whole));
            Assert.Single(Pages.Masks(mask));
            Assert.Empty(Pages.Backgrounds(mask));
            // Rendered, the mask is black text on white paper.
            using (var pdf = PdfiumViewer.PdfDocument.Load(new MemoryStream(Pages.Convert(Pages.Text(), s, 1))))
            using (var bmp = pdf.Render(0, 600, 400))
            {
                // The pixel at (5, 5) lies in the margin, so it renders as paper, and the dark
                // count shows that text strokes were drawn.
                Assert.True(bmp.GetPixel(5, 5).GetBrightness() > 0.9f);
                Assert.True(Pages.DarkPixels(bmp) > 1000);
            }
            Assert.Empty(Pages.Masks(background));
            Assert.Single(Pages.Backgrounds(background));
        }

        [Fact]
        public void AutoModeGivesEachPageTheProfileOfItsDetectedMode()
        {
            // The text profile shrinks the background fivefold with no cropping, while the image
            // profile keeps it at full size, so the background width tells which profile each page
            // got.
            MrcEngine.GlobalConfig.TextProfile.BgDownscale = 5;
            MrcEngine.GlobalConfig.TextProfile.UseSmartCropping = false;
            MrcEngine.GlobalConfig.ImageProfile.BgDownscale = 1;
            MrcEngine.SaveConfiguration();

            var doc = Pages.Open(RunProgram("text", "photo", Out, "--mode", "auto"));

            // The text page gets 600 / 5 = 120 pixels, and the photo keeps all 600.
            Assert.Equal(120, Pages.Backgrounds(doc.Pages[0])[0].Elements.GetInteger("/Width"));
            Assert.Equal(600, Pages.Backgrounds(doc.Pages[1])[0].Elements.GetInteger("/Width"));
        }

        [Fact]
        public void PosterizeFlagReachesTheBackground()
        {
            // Quality 100 stores the background losslessly, so its colours can be counted.
            uint Colours(string levels)
            {
                var page = Pages.Open(RunProgram("photo", Out, "--mode", "image", "--quality", "100", "--posterize", levels)).Pages[0];
                using (var img = new MagickImage(Pages.Backgrounds(page)[0].Stream.Value)) return img.TotalColors;
            }

            // Two levels per channel allow at most 2 × 2 × 2 = 8 colours, while 128 levels keep
            // many of the photo's blends.
            Assert.True(Colours("2") <= 8);
            Assert.True(Colours("128") > 8);
        }

        [Fact]
        public void MissingInputIsAnError()
        {
            Assert.ThrowsAny<Exception>(() => MrcEngine.ConvertBatchToMrc(new List<string> { Path.Combine(Pages.Dir, "fehlt.png") }, Out, new MrcSettings()));
        }

        [Fact]
        public void PdfAFlagWritesPdfA1bWithoutJpeg2000()
        {
            // Code page 28591 maps each byte to one character, so the binary PDF can be searched
            // for its ASCII markers.
            var latin1 = Encoding.GetEncoding(28591);
            string pdfA = latin1.GetString(RunProgram("text", Out, "--mode", "text", "--pdfa"));
            string plain = latin1.GetString(RunProgram("text", Out, "--mode", "text"));

            // The XMP metadata names part 1 and conformance B, and /GTS_PDFA1 is the output intent
            // subtype that PDF/A-1 requires.
            Assert.Contains("<pdfaid:part>1</pdfaid:part>", pdfA);
            Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", pdfA);
            Assert.Contains("/GTS_PDFA1", pdfA);
            // PDF/A-1 does not allow JPEG 2000, so the background falls back to JPEG (DCTDecode),
            // while the plain run keeps JPX.
            Assert.DoesNotContain("/JPXDecode", pdfA);
            Assert.Contains("/DCTDecode", pdfA);
            Assert.Contains("/JPXDecode", plain);
            Assert.DoesNotContain("pdfaid", plain);
        }
    }
}

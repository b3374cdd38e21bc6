/*
 * Checks the vector options of a text-page conversion. The tests count the stencil masks and form
 * XObjects on a page, compare mask bytes with a plain run, and count dark pixels in the rendered
 * mask layer. KeepVector gives traced outlines in a form, BakeVectorToBackground leaves one
 * full-width image, and VectorizeBackground alone changes the mask bits. A failed trace leaves the
 * plain mask.
 */
using System;
using CustomMrcCompressor;
using Xunit;

namespace MrcCompressor.Tests
{
    public class VectorizationTests
    {
        private static PdfSharp.Pdf.PdfPage Page(MrcSettings s) => Pages.Open(Pages.Convert(Pages.Text(), s)).Pages[0];

        private static byte[] MaskBits(PdfSharp.Pdf.PdfPage page) => Assert.Single(Pages.Masks(page)).Stream.Value;

        private static int DarkMaskPixels(MrcSettings s)
        {
            // Layer 1 renders only the mask, at the image's own 600 × 400 pixels.
            using (var pdf = PdfiumViewer.PdfDocument.Load(new System.IO.MemoryStream(Pages.Convert(Pages.Text(), s, 1))))
            using (var bmp = pdf.Render(0, 600, 400)) return Pages.DarkPixels(bmp);
        }

        [Fact]
        public void KeepVectorPlacesTracedOutlinesInsteadOfTheMask()
        {
            var page = Page(new MrcSettings { Mode = ProcessingMode.TextOptimized, VectorizeBackground = true, KeepVector = true });

            Assert.Empty(Pages.Masks(page));
            Assert.Contains(Pages.XObjects(page), x => x.Elements.GetName("/Subtype") == "/Form");
        }

        [Fact]
        public void BakeVectorLeavesOneFullResolutionImage()
        {
            // Smart cropping is off, so the single image spans the page's full 600 pixels.
            var page = Page(new MrcSettings { Mode = ProcessingMode.TextOptimized, VectorizeBackground = true, BakeVectorToBackground = true, UseSmartCropping = false });

            Assert.Empty(Pages.Masks(page));
            Assert.Equal(600, Assert.Single(Pages.XObjects(page)).Elements.GetInteger("/Width"));
        }

        [Fact]
        public void VectorizeAloneTracesTheMask()
        {
            byte[] plain = MaskBits(Page(new MrcSettings { Mode = ProcessingMode.TextOptimized }));
            var page = Page(new MrcSettings { Mode = ProcessingMode.TextOptimized, VectorizeBackground = true });

            // The mask stays an image, but its bits are no longer those of the plain run.
            Assert.NotEqual(plain, MaskBits(page));
            Assert.DoesNotContain(Pages.XObjects(page), x => x.Elements.GetName("/Subtype") == "/Form");
        }

        [Fact]
        public void TwoColourTraceKeepsTheTextShapes()
        {
            int plain = DarkMaskPixels(new MrcSettings { Mode = ProcessingMode.TextOptimized });
            // Two colours quantize into a 1bpp bitmap.
            int traced = DarkMaskPixels(new MrcSettings { Mode = ProcessingMode.TextOptimized, VectorizeBackground = true, PosterizationLevels = 2 });

            // For example, 4000 dark pixels in the plain run allow 2000 to 6000 after tracing.
            Assert.InRange(traced, plain / 2, plain * 3 / 2);
        }

        [Fact]
        public void FailedTraceFallsBackToThePlainMask()
        {
            byte[] plain = MaskBits(Page(new MrcSettings { Mode = ProcessingMode.TextOptimized }));
            string path = Environment.GetEnvironmentVariable("PATH");
            // Without potrace on the path every colour's trace fails.
            Environment.SetEnvironmentVariable("PATH", Pages.Dir);
            try
            {
                var page = Page(new MrcSettings { Mode = ProcessingMode.TextOptimized, VectorizeBackground = true, KeepVector = true });
                // The fallback mask matches the plain run byte for byte.
                Assert.Equal(plain, MaskBits(page));
            }
            finally
            {
                // PATH is restored even when the assertion fails, because later tests in the same
                // process read it.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}

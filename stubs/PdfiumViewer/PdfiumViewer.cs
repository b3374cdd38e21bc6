// Stand-in for the PdfiumViewer library, which NuGet does not serve: only the members the
// program calls, rendering pages with PDFium (bblanchon.PDFium.Linux) through P/Invoke.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PdfiumViewer
{
    internal static class NativeMethods
    {
        private const string Lib = "pdfium.dll";

        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
        [DllImport(Lib)] public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        private static bool _initialized;
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            FPDF_InitLibrary();
            _initialized = true;
        }
    }

    /// <summary>
    /// A PDF held in memory and opened by PDFium.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private GCHandle _data;
        private IntPtr _doc;

        private PdfDocument(byte[] bytes)
        {
            NativeMethods.EnsureInitialized();
            // PDFium reads from the buffer for as long as the document is open, so it stays pinned.
            _data = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _doc = NativeMethods.FPDF_LoadMemDocument(_data.AddrOfPinnedObject(), bytes.Length, null);
            if (_doc == IntPtr.Zero)
            {
                _data.Free();
                throw new IOException("PDF kann nicht geöffnet werden.");
            }
        }

        public static PdfDocument Load(Stream stream)
        {
            var ms = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(ms);
            return new PdfDocument(ms.ToArray());
        }

        /// <summary>A disposed document has no pages left to show.</summary>
        public int PageCount => _doc == IntPtr.Zero ? 0 : NativeMethods.FPDF_GetPageCount(_doc);

        /// <summary>Page size in PDF points.</summary>
        public SizeF GetPageSize(int page)
        {
            NativeMethods.FPDF_GetPageSizeByIndex(_doc, page, out double w, out double h);
            return new SizeF((float)w, (float)h);
        }

        /// <summary>
        /// Renders a page onto white at the given pixel size.
        /// </summary>
        public Bitmap Render(int page, int width, int height)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // Format 4 is BGRA, the byte order of a 32bpp GDI+ bitmap.
            IntPtr pdfBmp = NativeMethods.FPDFBitmap_CreateEx(width, height, 4, data.Scan0, data.Stride);
            NativeMethods.FPDFBitmap_FillRect(pdfBmp, 0, 0, width, height, 0xFFFFFFFF);
            IntPtr p = NativeMethods.FPDF_LoadPage(_doc, page);
            // Flag 0x01 draws annotations as a viewer would.
            NativeMethods.FPDF_RenderPageBitmap(pdfBmp, p, 0, 0, width, height, 0, 0x01);
            NativeMethods.FPDF_ClosePage(p);
            NativeMethods.FPDFBitmap_Destroy(pdfBmp);
            bmp.UnlockBits(data);
            return bmp;
        }

        public void Dispose()
        {
            if (_doc == IntPtr.Zero) return;
            NativeMethods.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
            _data.Free();
        }
    }

    /// <summary>
    /// Draws the pages of a document one below the other; at Zoom 1.0 one PDF point is one pixel.
    /// </summary>
    public class PdfRenderer : Control
    {
        private const int Gap = 8;
        private PdfDocument _document;
        private Bitmap[] _pages = new Bitmap[0];
        private double _zoom = 1.0;

        public PdfRenderer() { DoubleBuffered = true; BackColor = Color.Gray; }

        public PdfDocument Document
        {
            get => _document;
            set { _document = value; RenderPages(); }
        }

        public double Zoom
        {
            get => _zoom;
            set { _zoom = value; RenderPages(); }
        }

        private void RenderPages()
        {
            foreach (var b in _pages) b.Dispose();
            int count = _document != null ? _document.PageCount : 0;
            _pages = new Bitmap[count];
            int width = 0, height = 0;
            for (int i = 0; i < count; i++)
            {
                SizeF size = _document.GetPageSize(i);
                _pages[i] = _document.Render(i, Math.Max(1, (int)(size.Width * _zoom)), Math.Max(1, (int)(size.Height * _zoom)));
                width = Math.Max(width, _pages[i].Width);
                height += _pages[i].Height + Gap;
            }
            Size = new Size(width + 2 * Gap, height + Gap);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int y = Gap;
            foreach (var page in _pages)
            {
                e.Graphics.DrawImageUnscaled(page, Gap, y);
                y += page.Height + Gap;
            }
        }
    }

    /// <summary>
    /// A scrolling view of a PdfDocument.
    /// </summary>
    public class PdfViewer : Panel
    {
        public PdfViewer()
        {
            AutoScroll = true;
            BackColor = Color.Gray;
            Renderer = new PdfRenderer();
            Controls.Add(Renderer);
        }

        public PdfRenderer Renderer { get; }

        /// <summary>The stand-in has no toolbar; the flag is kept for the callers.</summary>
        public bool ShowToolbar { get; set; }

        public PdfDocument Document
        {
            get => Renderer.Document;
            set => Renderer.Document = value;
        }
    }
}

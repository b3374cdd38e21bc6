using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CustomMrcCompressor
{
    /// <summary>
    /// Traces a 1-bit bitmap with the external potrace program into a PDF of filled outlines.
    /// </summary>
    public static class PotraceRunner
    {
        /// <summary>
        /// The black pixels are traced and filled with colorHex; turdSize is potrace's speckle
        /// size. Returns the path of a temporary PDF, or null when potrace fails or is missing.
        /// </summary>
        public static string TraceToPdf(Bitmap bmp, string colorHex, int turdSize)
        {
            string input = Path.Combine(Path.GetTempPath(), "mrc_" + Guid.NewGuid().ToString("N") + ".bmp");
            string output = Path.ChangeExtension(input, ".pdf");
            try
            {
                bmp.Save(input, ImageFormat.Bmp);
                // At 72 dpi one pixel becomes one PDF point, so the page has the bitmap's size.
                var psi = new ProcessStartInfo("potrace", $"-b pdf -r 72 --color {colorHex} -t {turdSize} -o \"{output}\" \"{input}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode == 0 && File.Exists(output)) return output;
                    Logger.Log("[Potrace] " + err.Trim());
                }
            }
            catch (Exception ex)
            {
                Logger.Log("[Potrace] nicht ausführbar: " + ex.Message);
            }
            finally
            {
                if (File.Exists(input)) File.Delete(input);
            }
            return null;
        }
    }
}

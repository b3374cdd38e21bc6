/*
 * Starts the application. It loads configuration, preloads pdfium.dll from an x64 subfolder when
 * one exists, then either opens the main window (no arguments) or runs a command-line batch. In
 * batch mode, leading non-dash arguments are inputs, and when there are several the last one is
 * the output file. Flags anywhere on the line fill one MrcSettings object, which goes with the
 * inputs to MrcEngine.ConvertBatchToMrc. A bad flag value or a batch exception sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;

namespace CustomMrcCompressor
{
    static class Program
    {
        /// <summary>
        /// Used only to load pdfium.dll by full path at startup; the returned handle and any load
        /// failure are ignored.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [STAThread]
        static void Main(string[] args)
        {
            // Runs first because the batch branch reads MrcEngine.GlobalConfig for its
            // auto-detection default.
            MrcEngine.LoadConfiguration();

            // Try to explicitly load the correct pdfium.dll from the x64 folder
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            string pdfiumPath = System.IO.Path.Combine(basePath, "x64", "pdfium.dll");
            if (System.IO.File.Exists(pdfiumPath))
            {
                LoadLibrary(pdfiumPath);
            }

            // With no arguments the program runs as a Windows Forms app and never reaches the
            // batch code.
            if (args.Length == 0)
            {
                Application.EnableVisualStyles();
                // Windows Forms requires this call before any window is created, so it comes
                // before MainForm is built.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return;
            }

            // CLI-Modus
            Console.WriteLine("MRC Tuner - CLI Batch Mode (v1.0 Gold)");
            var inputs = new List<string>();
            string outputName = "output.pdf";
            var s = new MrcSettings();

            // Apply Global/App Config Defaults
            s.AutoDetectionThresholdPercent = MrcEngine.GlobalConfig.AutoThresholdPercent;
            s.UseSmartCropping = false; // Default for CLI

            // Split Args (inputs until the first flag)
            for (int i = 0; i < args.Length && !args[i].StartsWith("-"); i++)
            {
                // Positional arguments are collected only up to the first one starting with a
                // dash.
                inputs.Add(args[i]);
            }

            // Detect output (last argument before the flags)
            if (inputs.Count > 1)
            {
                // With several positionals the last is the output: for a.tif b.tif out.pdf --pdfa
                // the inputs are a.tif and b.tif and the output is out.pdf.
                outputName = inputs[inputs.Count - 1];
                inputs.RemoveAt(inputs.Count - 1);
            }
            else if (inputs.Count == 1)
            {
                // A single positional also supplies the output name, so scan.tif writes scan.pdf
                // in the same folder.
                outputName = System.IO.Path.ChangeExtension(inputs[0], ".pdf");
            }

            // Prints usage and exits with the default code 0 when there are no positionals, for
            // example when the first argument is already a flag.
            if (inputs.Count == 0) { ShowHelp(); return; }

            // Parse Flags
            for (int i = 0; i < args.Length; i++)
            {
                // Every argument is scanned, flag values included, and lowercased so flags match
                // in any case; a value such as text after --mode matches no flag and falls
                // through.
                string arg = args[i].ToLower();

                // Boolean Flags (No value needed)
                if (arg == "--pdfa") { s.CreatePdfA = true; continue; }
                if (arg == "--noblobs") { s.RemoveBlobs = true; continue; }
                if (arg == "--crop") { s.UseSmartCropping = true; continue; }

                if (arg == "--vectorize") { s.VectorizeBackground = true; continue; }
                if (arg == "--keepvector") { s.KeepVector = true; continue; }
                if (arg == "--bakevector") { s.BakeVectorToBackground = true; continue; }

                // Parameterized Flags
                if (i + 1 < args.Length)
                {
                    // An unparsable or out-of-range value stops the run with an error.
                    try
                    {
                        // A parameterized flag given as the last argument has no value and is
                        // skipped silently. byte.Parse limits --threshold and --white to 0-255.
                        // The float flags use invariant culture, so the decimal separator is a
                        // dot, while the integer flags parse with the current culture.
                        if (arg == "--threshold") s.TextThreshold = byte.Parse(args[i + 1]);
                        else if (arg == "--sens") s.MaskSensitivity = int.Parse(args[i + 1]);
                        else if (arg == "--scale") s.BgDownscale = int.Parse(args[i + 1]);
                        else if (arg == "--quality") s.BgQuality = long.Parse(args[i + 1]);
                        else if (arg == "--sat") s.Saturation = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        else if (arg == "--edge") s.EdgeEnhance = int.Parse(args[i + 1]);
                        else if (arg == "--white") s.BgWhiteThreshold = byte.Parse(args[i + 1]);
                        else if (arg == "--bgsens") s.BgSensitivity = int.Parse(args[i + 1]);
                        else if (arg == "--sharpen") s.Sharpen = int.Parse(args[i + 1]);
                        else if (arg == "--blobsize") s.MaxBlobSize = int.Parse(args[i + 1]);
                        else if (arg == "--blur") s.BlurStrength = int.Parse(args[i + 1]);
                        else if (arg == "--posterize") s.PosterizationLevels = int.Parse(args[i + 1]);
                        else if (arg == "--autothresh") s.AutoDetectionThresholdPercent = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        else if (arg == "--mode")
                        {
                            // Only text and image pick a specific mode; auto, any other word or a
                            // typo yields Auto, and the two modes ending in 2 cannot be chosen
                            // here.
                            string mode = args[i + 1].ToLower();
                            if (mode == "text") s.Mode = ProcessingMode.TextOptimized;
                            else if (mode == "image") s.Mode = ProcessingMode.ImageOptimized;
                            else s.Mode = ProcessingMode.Auto;
                        }
                    }
                    catch { Console.WriteLine($"Ungültiger Wert für {args[i]}: {args[i + 1]}"); Environment.ExitCode = 1; return; }
                }
            }

            Console.WriteLine($"Verarbeite {inputs.Count} Dateien -> {outputName}");
            try
            {
                // All inputs, the output name and the shared settings go to a single call.
                MrcEngine.ConvertBatchToMrc(inputs, outputName, s);
                Logger.Log("Batch abgeschlossen.");
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown; the exit code reports the failure.
                Logger.Error("Kritischer Fehler im Batch-Vorgang", ex);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Lists only some of the flags that Main parses; --noblobs, --sat, --edge, --white,
        /// --bgsens, --sharpen, --blobsize and --posterize are accepted but not shown.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine("Verwendung: MrcCompressor.exe [Input1] [Input2] ... [Output.pdf] [Optionen]");
            Console.WriteLine("Optionen:");
            Console.WriteLine("  --mode [auto|text|image]  Verarbeitungsmodus");
            Console.WriteLine("  --blur [1-10]             Weichzeichner (BlurStrength)");
            Console.WriteLine("  --vectorize               Text-Vektorisierung aktivieren (Achtung: Nicht Pattern-Safe)");
            Console.WriteLine("  --keepvector              Vektor als PDF beibehalten (Qualität++, Größe+)");
            Console.WriteLine("  --bakevector              Vektor in Hintergrund einbrennen (1 Layer, High-Quality Raster)");
            Console.WriteLine("  --crop                    Smart Cropping aktivieren");
            Console.WriteLine("  --pdfa                    PDF/A-1b erzeugen");
            Console.WriteLine("  --threshold [0-255]       Text-Schwellwert");
            Console.WriteLine("  --quality [0-100]         Hintergrund Qualität (JP2)");
            Console.WriteLine("  --scale [1-10]            Hintergrund Downscale");
            Console.WriteLine("  --sens [0-100]            Masken-Sensitivität");
            Console.WriteLine("  --autothresh [float]      Auto-Modus Schwellwert %");
        }
    }
}

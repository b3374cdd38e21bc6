/*
 * Builds the main window of a desktop tool that turns scanned images into compressed layered PDFs,
 * and drives a live preview of the result. The left panel holds buttons, navigation, sliders and
 * check boxes. Each control writes into one shared MrcSettings object, then rebuilds a
 * command-line text and usually the preview. A page loaded from the selected file list is shown
 * unchanged on the left. On the right, MrcEngine renders the same page into an in-memory PDF that
 * PdfiumViewer displays, with both panes kept at the same zoom. Saving runs the engine over every
 * loaded file with the current settings, and the profile menu stores those settings in
 * MrcEngine.GlobalConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using PdfiumViewer;

namespace CustomMrcCompressor
{
    /// <summary>
    /// Holds all UI state itself: the settings being edited, the list of loaded files, the current
    /// page bitmap and the preview PDF with its backing stream.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Vertical split of the viewer area: the original bitmap in Panel1 and the PDF preview in
        /// Panel2.
        /// </summary>
        private SplitContainer _splitView;
        /// <summary>
        /// Scrollable host for _pbOriginal, so a zoomed original larger than the pane can be
        /// scrolled.
        /// </summary>
        private Panel _pnlOrigContainer;
        private PictureBox _pbOriginal;
        private PdfViewer _pdfViewer;
        private Label _lblHeaderPrev, _lblStatus;
        /// <summary>
        /// Turned red while a preview is computed and back to light green when it finishes or
        /// fails.
        /// </summary>
        private Panel _pnlBusy; // LED Indicator
        /// <summary>
        /// The one settings object edited by every control and passed to MrcEngine for both preview
        /// and batch save.
        /// </summary>
        private MrcSettings _settings = new MrcSettings();

        /// <summary>
        /// Path of the page shown now; the preview conversion reads this file from disk, not
        /// _originalBitmap.
        /// </summary>
        private string _currentFile;
        /// <summary>
        /// Disposed and replaced whenever another page is loaded.
        /// </summary>
        private Bitmap _originalBitmap;
        /// <summary>
        /// The preview PDF currently handed to _pdfViewer; it is disposed before every rebuild.
        /// </summary>
        private PdfDocument _currentPdfDoc;
        /// <summary>
        /// Receives the preview PDF bytes; it stays in a field as long as _currentPdfDoc and is
        /// disposed together with it.
        /// </summary>
        private MemoryStream _currentPdfStream;
        /// <summary>
        /// Last zoom chosen on the zoom slider (1.0 = 100 %), re-applied after each preview rebuild
        /// so a new document keeps the zoom.
        /// </summary>
        private double _zoomFactor = 1.0;

        // Navigation
        private List<string> _currentFiles = new List<string>();
        /// <summary>
        /// Enabled only when a previous or next file exists; LoadCurrentImage recomputes this after
        /// each load.
        /// </summary>
        private Button _btnPrev, _btnNext;
        /// <summary>
        /// Shows the 1-based position, for example "2 / 5" for index 1 of five files.
        /// </summary>
        private Label _lblPageCount;
        /// <summary>
        /// Zero-based index into _currentFiles; Navigate and LoadCurrentImage keep it inside the
        /// list bounds.
        /// </summary>
        private int _currentIndex = 0;

        // UI Element Referenzen
        private TrackBar _trScale, _trQuality, _trSens, _trWhite, _trBgSens, _trSharpen, _trThreshold, _trSat, _trEdgeEnhance, _trPosterize, _trBlur, _trAutoThresh, _trEdgeLum, _trEdgeSat, _trBlobSize, _trJp2ColorDepth;
        /// <summary>
        /// Its SelectedIndex is passed unchanged to the engine as the layer to render: 0 full PDF,
        /// 1 mask only, 2 background only.
        /// </summary>
        private ComboBox _cmbLayer;
        /// <summary>
        /// Mirrors _settings.RemoveBlobs; changing Checked, also from code, triggers a preview
        /// rebuild.
        /// </summary>
        private CheckBox _chkBlobs;
        /// <summary>
        /// _chkKeepVector and _chkBakeVector exclude each other and are enabled only while
        /// _chkVectorize is checked.
        /// </summary>
        private CheckBox _chkVectorize, _chkKeepVector, _chkBakeVector;

        // Kommandozeile Textfeld
        private TextBox _txtCmd;

        /// <summary>
        /// Common width of every control in the left tool column.
        /// </summary>
        private const int MENU_WIDTH = 300;
        /// <summary>
        /// Pixel width of the left tool panel; FixedPanel.Panel1 keeps it constant when the window
        /// is resized.
        /// </summary>
        private const int SPLITTER_WIDTH = 330;

        /// <summary>
        /// Creates and wires all controls in display order. The handlers write into _settings
        /// directly, so every slider and check box is live as soon as it is added.
        /// </summary>
        public MainForm()
        {
            this.Text = "MRC Kompressor TELRINIA 3.3";
            this.Size = new Size(1600, 900);
            this.WindowState = FormWindowState.Maximized;

            // The icon is optional: it is loaded only if the file exists in the working directory.
            if (File.Exists("appicon.ico")) Icon = new Icon("appicon.ico");

            // The auto-detection slider built below starts from this value, so the threshold
            // stored in the global config is copied into the settings first.
            _settings.AutoDetectionThresholdPercent = MrcEngine.GlobalConfig.AutoThresholdPercent;

            // 1. Kommandozeile (unten definieren, aber noch nicht adden für Z-Order)
            _txtCmd = new TextBox
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.WhiteSmoke,
                Font = new Font("Consolas", 9)
            };
            // Klick zum Kopieren
            _txtCmd.Click += (s, e) => { _txtCmd.SelectAll(); };

            // Left panel holds the tools and right panel the viewers.
            SplitContainer splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1
            };
            // Set here and again in the Load handler, because the maximised window changes the
            // container size after construction.
            splitMain.SplitterDistance = SPLITTER_WIDTH;

            this.Controls.Add(splitMain);
            // WinForms docks controls in reverse z-order, and the control added last sits at the
            // back and is docked first. The text box therefore takes its bottom strip before the
            // Fill container takes the rest. Added in the other order, the Fill container would
            // cover it.
            this.Controls.Add(_txtCmd); // Dock Bottom wird nach Dock Fill hinzugefügt

            // Single top-down column with scrolling; the large bottom padding and the spacer panel
            // added at the end leave room after the last slider when scrolled down.
            FlowLayoutPanel tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 10, 10, 150),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            splitMain.Panel1.Controls.Add(tools);

            // --- BUTTONS ---
            Button btnLoad = new Button { Text = "Bilder laden (Multi)", Width = MENU_WIDTH, Height = 40, BackColor = Color.LightBlue };
            // Opens the multi-select file dialog; see BtnLoad_Click.
            btnLoad.Click += BtnLoad_Click;
            tools.Controls.Add(btnLoad);

            Button btnSave = new Button { Text = "PDF Speichern (Batch)", Width = MENU_WIDTH, Height = 40 };
            // Converts every loaded file into one PDF; see BtnSave_Click.
            btnSave.Click += BtnSave_Click;
            tools.Controls.Add(btnSave);

            // Einstellungen als Profil speichern (Menu)
            Button btnSaveProfile = new Button { Text = "Einstellungen als Profil speichern...", Width = MENU_WIDTH, Height = 30, BackColor = Color.Gainsboro, Margin = new Padding(0, 5, 0, 0), Font = new Font("Segoe UI", 8F) };
            // One entry per stored profile slot; the menu opens below the button when it is
            // clicked.
            ContextMenuStrip ctxProfile = new ContextMenuStrip();

            // Each entry stores _settings.Clone() in one GlobalConfig slot, copies the current
            // auto-detection threshold into the global config and persists the configuration
            // through MrcEngine.SaveConfiguration. The four entries differ only in the slot and
            // the message.
            ctxProfile.Items.Add("Als Standard für TEXT speichern", null, (s, e) => {
                MrcEngine.GlobalConfig.TextProfile = _settings.Clone();
                MrcEngine.GlobalConfig.AutoThresholdPercent = _settings.AutoDetectionThresholdPercent;
                MrcEngine.SaveConfiguration();
                MessageBox.Show("Gespeichert als Standard für Text-Modus!", "Profil gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // Same as the text entry, but writes the ImageProfile slot that ApplyPresetImage
            // reads.
            ctxProfile.Items.Add("Als Standard für GRAFIK speichern", null, (s, e) => {
                MrcEngine.GlobalConfig.ImageProfile = _settings.Clone();
                MrcEngine.GlobalConfig.AutoThresholdPercent = _settings.AutoDetectionThresholdPercent;
                MrcEngine.SaveConfiguration();
                MessageBox.Show("Gespeichert als Standard für Grafik-Modus!", "Profil gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // Separates the first pair of profile slots from the second pair.
            ctxProfile.Items.Add(new ToolStripSeparator());
            // Writes TextProfile2, which ApplyPresetText2 reads when "Text Optimiert 2" is chosen.
            ctxProfile.Items.Add("Als Standard für TEXT 2 speichern", null, (s, e) => {
                MrcEngine.GlobalConfig.TextProfile2 = _settings.Clone();
                MrcEngine.GlobalConfig.AutoThresholdPercent = _settings.AutoDetectionThresholdPercent;
                MrcEngine.SaveConfiguration();
                MessageBox.Show("Gespeichert als Standard für Text-Modus 2!", "Profil gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // Writes ImageProfile2, which ApplyPresetImage2 reads when "Grafik Optimiert 2" is
            // chosen.
            ctxProfile.Items.Add("Als Standard für GRAFIK 2 speichern", null, (s, e) => {
                MrcEngine.GlobalConfig.ImageProfile2 = _settings.Clone();
                MrcEngine.GlobalConfig.AutoThresholdPercent = _settings.AutoDetectionThresholdPercent;
                MrcEngine.SaveConfiguration();
                MessageBox.Show("Gespeichert als Standard für Grafik-Modus 2!", "Profil gespeichert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });

            // Positions the context menu at the button's lower left corner.
            btnSaveProfile.Click += (s, e) => {
                // Offset y = button height, so the menu appears directly under the button.
                ctxProfile.Show(btnSaveProfile, 0, btnSaveProfile.Height);
            };
            tools.Controls.Add(btnSaveProfile);

            // NAVIGATION
            Panel pnlNav = new Panel { Width = MENU_WIDTH, Height = 40, Margin = new Padding(0, 5, 0, 5) };
            // Both navigation buttons start disabled until files are loaded.
            _btnPrev = new Button { Text = "<", Width = 50, Height = 30, Left = 0, Top = 5, Enabled = false };
            // Steps one file back; Navigate ignores steps past either end.
            _btnPrev.Click += (s, e) => Navigate(-1);
            _btnNext = new Button { Text = ">", Width = 50, Height = 30, Left = 250, Top = 5, Enabled = false };
            _btnNext.Click += (s, e) => Navigate(1);
            // Placed between the two buttons: 55 px from the left, 190 px wide, ending at 245 px
            // before _btnNext at 250 px.
            _lblPageCount = new Label { Text = "0 / 0", AutoSize = false, Width = 190, Height = 30, Left = 55, Top = 10, TextAlign = ContentAlignment.MiddleCenter };

            pnlNav.Controls.Add(_btnPrev);
            pnlNav.Controls.Add(_lblPageCount);
            pnlNav.Controls.Add(_btnNext);
            tools.Controls.Add(pnlNav);

            // STATUS
            FlowLayoutPanel pnlStatus = new FlowLayoutPanel { Width = MENU_WIDTH, Height = 30, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };

            // Small coloured square used as a busy light; RecalculatePreview switches its colour.
            _pnlBusy = new Panel { Width = 16, Height = 16, BackColor = Color.LightGreen, Margin = new Padding(0, 8, 5, 0), BorderStyle = BorderStyle.FixedSingle };
            _lblStatus = new Label { AutoSize = true, Text = "Bereit.", Margin = new Padding(0, 6, 0, 0) };

            pnlStatus.Controls.Add(_pnlBusy);
            pnlStatus.Controls.Add(_lblStatus);
            tools.Controls.Add(pnlStatus);

            // VIEW
            tools.Controls.Add(MakeHeader("--- ANSICHT ---"));
            // The zoom slider passes autoUpdate false, so dragging applies SetZoom live through
            // the Scroll handler instead of rebuilding the preview on release. Its TrackBar is
            // discarded, so SyncUiToSettings never moves it.
            tools.Controls.Add(MakeSlider("Zoom (%)", 10, 400, 100, v => SetZoom(v / 100.0), out _, autoUpdate: false));

            // MODE
            tools.Controls.Add(MakeHeader("--- MODUS ---"));
            // Item order is significant: the SelectedIndexChanged handler maps the index 0 to 4
            // onto a ProcessingMode and a preset method.
            ComboBox cmbMode = new ComboBox { Width = MENU_WIDTH, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbMode.Items.Add("Automatik (Empfohlen)");
            cmbMode.Items.Add("Text Optimiert");
            cmbMode.Items.Add("Grafik Optimiert");
            cmbMode.Items.Add("Text Optimiert 2");
            cmbMode.Items.Add("Grafik Optimiert 2");
            // Set before the handler is attached, so the initial selection applies no preset.
            cmbMode.SelectedIndex = 0;
            // Picking Auto only sets the mode; the per-page detection happens in LoadCurrentImage.
            // The other entries also load the matching stored profile into the sliders and
            // _settings.
            cmbMode.SelectedIndexChanged += (s, e) =>
            {
                if (cmbMode.SelectedIndex == 0) _settings.Mode = ProcessingMode.Auto;
                else if (cmbMode.SelectedIndex == 1) { _settings.Mode = ProcessingMode.TextOptimized; ApplyPresetText(); }
                else if (cmbMode.SelectedIndex == 2) { _settings.Mode = ProcessingMode.ImageOptimized; ApplyPresetImage(); }
                else if (cmbMode.SelectedIndex == 3) { _settings.Mode = ProcessingMode.TextOptimized2; ApplyPresetText2(); }
                else if (cmbMode.SelectedIndex == 4) { _settings.Mode = ProcessingMode.ImageOptimized2; ApplyPresetImage2(); }

                // Runs after the preset, so the command line and preview reflect the newly applied
                // values.
                UpdateCmdDisplay();
                RecalculatePreview();
            };
            tools.Controls.Add(cmbMode);

            // --- LAYER VORSCHAU ---
            tools.Controls.Add(MakeHeader("--- LAYER VORSCHAU ---"));
            // Changing the layer only rebuilds the preview; the layer choice is not part of
            // _settings.
            _cmbLayer = new ComboBox { Width = MENU_WIDTH, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbLayer.Items.Add("Gesamt (PDF)");
            _cmbLayer.Items.Add("Nur Maske (Schwarz/Weiß)");
            _cmbLayer.Items.Add("Nur Hintergrund (Farbe)");
            _cmbLayer.SelectedIndex = 0;
            // Rebuilds the preview for the chosen layer; nothing in _settings changes.
            _cmbLayer.SelectedIndexChanged += (s, e) => { RecalculatePreview(); };
            tools.Controls.Add(_cmbLayer);

            // PDF/A-1b
            var chkPdfA = new CheckBox { Text = "PDF/A-1b (Archivierung)", AutoSize = true, Checked = _settings.CreatePdfA, ForeColor = Color.DarkRed, Font = new Font(this.Font, FontStyle.Bold) };
            // Toggles PDF/A output in _settings and refreshes both the command line and the
            // preview.
            chkPdfA.CheckedChanged += (s, e) => { _settings.CreatePdfA = chkPdfA.Checked; UpdateCmdDisplay(); RecalculatePreview(); };
            tools.Controls.Add(chkPdfA);

            // SETTINGS
            tools.Controls.Add(MakeHeader("--- MRC EINSTELLUNGEN ---"));
            // Auto-Detection-Schwelle
            tools.Controls.Add(MakeSlider("Auto-Detect-Text/Grafik (%)", 0, 100, (int)_settings.AutoDetectionThresholdPercent, v => { _settings.AutoDetectionThresholdPercent = v; }, out _trAutoThresh));

            // Slider range 0 to 255 matches the byte type of TextThreshold, so the cast cannot
            // overflow.
            tools.Controls.Add(MakeSlider("Text Threshold (Schwarz)", 0, 255, _settings.TextThreshold, v => _settings.TextThreshold = (byte)v, out _trThreshold));
            tools.Controls.Add(MakeSlider("Farb Sensitivity (Maske)", 0, 100, _settings.MaskSensitivity, v => _settings.MaskSensitivity = v, out _trSens));
            // Minimum is 1, so the downscale factor shown by the slider is never zero.
            tools.Controls.Add(MakeSlider("Hintergrund Skalierung (x)", 1, 10, _settings.BgDownscale, v => _settings.BgDownscale = v, out _trScale));
            tools.Controls.Add(MakeSlider("Hintergrund Qualitat", 0, 100, (int)_settings.BgQuality, v => _settings.BgQuality = v, out _trQuality));
            // --- JPEG2000 COLOR DEPTH SLIDER ---
            int[] jp2Colors = new int[] { 2, 8, 16, 256, 1024, 2048, 4096, 16000, -1 };
            // Legend text for each entry of jp2Colors, index for index; only the label text built
            // from jp2Colors is shown on screen.
            string[] jp2Legend = new string[] { "2 (Maximale Kompression)", "8", "16", "256 (Standard)", "1024", "2048", "4096", "16000", "Max (JPEG2000-Standard)" };
            // The slider moves over table indexes 0 to 8, not over colour counts. The stored value
            // is looked up here. For example, 256 gives index 3.
            int jp2Index = Array.IndexOf(jp2Colors, _settings.Jp2ColorDepth);
            // A value not in the table, such as 300, shows as index 8, the -1 entry labelled
            // "Max". _settings keeps 300 until the slider value changes.
            if (jp2Index < 0) jp2Index = 8; // Fallback ("Max")

            // Built by hand rather than with MakeSlider because its label must show the table
            // value, not the slider position.
            _trJp2ColorDepth = new TrackBar { Minimum = 0, Maximum = 8, Value = jp2Index, TickFrequency = 1, Width = MENU_WIDTH };
            Label lblJp2 = new Label { Text = "JP2 Farbtiefe: " + (jp2Colors[jp2Index] == -1 ? "Max" : jp2Colors[jp2Index].ToString()), AutoSize = true, Font = new Font("Segoe UI", 8F) };

            Panel pnlJp2 = new Panel { Width = MENU_WIDTH, Height = 34 };
            lblJp2.Top = 0;
            _trJp2ColorDepth.Top = 14;
            pnlJp2.Controls.Add(lblJp2);
            pnlJp2.Controls.Add(_trJp2ColorDepth);

            // ValueChanged, unlike Scroll, also fires when code sets Value, so ApplyPresetText2
            // triggers this handler too. It maps the index back through the table, for example
            // index 6 to 4096, and stores the result in _settings.
            _trJp2ColorDepth.ValueChanged += (s, e) =>
            {
                // Reads the colour count for the current slider index from the same table.
                int newVal = jp2Colors[_trJp2ColorDepth.Value];
                _settings.Jp2ColorDepth = newVal;
                // The entry -1 is labelled "Max"; every other entry is shown as its number.
                lblJp2.Text = "JP2 Farbtiefe: " + (newVal == -1 ? "Max" : newVal.ToString());
                UpdateCmdDisplay();
                RecalculatePreview();
            };
            tools.Controls.Add(pnlJp2);

            // --- EDGE ENHANCEMENT ---
            tools.Controls.Add(MakeSlider("Kanten-Opt. (USM)", 0, 30, _settings.EdgeEnhance, v => _settings.EdgeEnhance = v, out _trEdgeEnhance));
            // Range 0 to 255 fits the byte BgWhiteThreshold.
            tools.Controls.Add(MakeSlider("Hintergrund Bleaching", 0, 255, _settings.BgWhiteThreshold, v => _settings.BgWhiteThreshold = (byte)v, out _trWhite));
            tools.Controls.Add(MakeSlider("Grafik-Erhalt (Hintergrund)", 0, 200, _settings.BgSensitivity, v => _settings.BgSensitivity = v, out _trBgSens));
            tools.Controls.Add(MakeSlider("Weichzeichnen (Hintergrund)", 0, 5, _settings.BlurStrength, v => _settings.BlurStrength = v, out _trBlur));

            // Saturation is a float; the slider holds it times 100, so 1.25 appears as 125 and 0
            // to 500 covers 0.0 to 5.0.
            tools.Controls.Add(MakeSlider("Sättigung (x100)", 0, 500, (int)(_settings.Saturation * 100), v => _settings.Saturation = v / 100f, out _trSat));
            tools.Controls.Add(MakeSlider("Schärfen (0-20)", 0, 20, _settings.Sharpen, v => _settings.Sharpen = v, out _trSharpen));
            // Minimum of 2 posterization levels.
            tools.Controls.Add(MakeSlider("Farben (Posterize)", 2, 128, _settings.PosterizationLevels, v => _settings.PosterizationLevels = v, out _trPosterize));

            // --- EDGE PROTECTION ---
            tools.Controls.Add(MakeHeader("--- SILHOUETTE (KANTEN) ---"));
            // Edge-protection thresholds, kept in step with the stored profiles by the preset
            // methods.
            tools.Controls.Add(MakeSlider("Hintergrund-Helligkeit", 0, 255, _settings.EdgeBgLumThreshold, v => _settings.EdgeBgLumThreshold = v, out _trEdgeLum));
            tools.Controls.Add(MakeSlider("Farb-Schutz (Sättigung)", 0, 100, _settings.EdgeBgSatThreshold, v => _settings.EdgeBgSatThreshold = v, out _trEdgeSat));

            tools.Controls.Add(MakeHeader("--- VEKTORISIERUNG ---"));
            // Its CheckedChanged handler is attached further down, after both dependent check
            // boxes exist, because it enables them.
            _chkVectorize = new CheckBox { Text = "Text-Layer vektorisieren\n(Warnung: Nicht Pattern-Safe / TR-Resiscan!)", AutoSize = true, Checked = _settings.VectorizeBackground, ForeColor = Color.Red, Height = 40 };
            tools.Controls.Add(_chkVectorize);

            // Starts disabled unless vectorizing is on; the left margin indents it under
            // _chkVectorize.
            _chkKeepVector = new CheckBox { Text = "Als reinen Vektor beibehalten (Größer)", AutoSize = true, Checked = _settings.KeepVector, Enabled = _settings.VectorizeBackground, Margin = new Padding(20, 0, 0, 0) }; // Indented
            // Checking this box clears _chkBakeVector. The null test covers the handler running
            // before _chkBakeVector has been created.
            _chkKeepVector.CheckedChanged += (s, e) => {
                _settings.KeepVector = _chkKeepVector.Checked;
                // Setting _chkBakeVector.Checked to false fires its own handler, which then writes
                // BakeVectorToBackground = false into _settings.
                if (_chkKeepVector.Checked && _chkBakeVector != null) _chkBakeVector.Checked = false;
                UpdateCmdDisplay(); RecalculatePreview();
            };

            // Mirror of _chkKeepVector: checking it clears the keep option, so at most one of the
            // two is checked after a user click.
            _chkBakeVector = new CheckBox { Text = "In Hintergrund einbrennen (1 Layer)", AutoSize = true, Checked = _settings.BakeVectorToBackground, Enabled = _settings.VectorizeBackground, Margin = new Padding(20, 0, 0, 0) }; // Indented
            _chkBakeVector.CheckedChanged += (s, e) => {
                _settings.BakeVectorToBackground = _chkBakeVector.Checked;
                // The null check matches the one in the keep handler.
                if (_chkBakeVector.Checked && _chkKeepVector != null) _chkKeepVector.Checked = false;
                UpdateCmdDisplay(); RecalculatePreview();
            };

            // Enabling or disabling the two options does not change their Checked state or the
            // matching _settings flags.
            _chkVectorize.CheckedChanged += (s, e) => {
                _settings.VectorizeBackground = _chkVectorize.Checked;
                _chkKeepVector.Enabled = _chkVectorize.Checked;
                _chkBakeVector.Enabled = _chkVectorize.Checked;
                UpdateCmdDisplay();
                RecalculatePreview();
            };
            tools.Controls.Add(_chkKeepVector);
            tools.Controls.Add(_chkBakeVector);

            // CLEANING
            tools.Controls.Add(MakeHeader("--- FILTER ---"));
            // Its handler keeps _settings.RemoveBlobs equal to the check box, including when code
            // sets Checked in the preset methods.
            _chkBlobs = new CheckBox { Text = "Große schwarze Flächen entfernen", AutoSize = true, Checked = _settings.RemoveBlobs };
            _chkBlobs.CheckedChanged += (s, e) => { _settings.RemoveBlobs = _chkBlobs.Checked; UpdateCmdDisplay(); RecalculatePreview(); };
            tools.Controls.Add(_chkBlobs);

            // Range 0 to 5000 pixels for MaxBlobSize, written into the command line as --blobsize.
            tools.Controls.Add(MakeSlider("Max. Textgröße (Px)", 0, 5000, _settings.MaxBlobSize, v => _settings.MaxBlobSize = v, out _trBlobSize));

            // Spacer for bottom margin
            tools.Controls.Add(new Panel { Height = 100, Width = 10, BackColor = Color.Transparent });
            // Runs before the viewer controls exist. Check boxes set here may fire their handlers,
            // but RecalculatePreview returns at once because no bitmap is loaded yet.
            SyncUiToSettings();

            // VIEWER
            _splitView = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 500 };
            // The viewer area fills the right side of the main split.
            splitMain.Panel2.Controls.Add(_splitView);

            Panel pnlOrigHeader = new Panel { Dock = DockStyle.Top, Height = 25, BackColor = Color.LightGray };
            pnlOrigHeader.Controls.Add(new Label { Text = "ORIGINAL", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(this.Font, FontStyle.Bold) });
            _splitView.Panel1.Controls.Add(pnlOrigHeader);

            // Dark backdrop around the original image; AutoScroll adds scroll bars when the zoomed
            // picture exceeds the pane.
            _pnlOrigContainer = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(50, 50, 50) };
            _splitView.Panel1.Controls.Add(_pnlOrigContainer);

            // Starts in AutoSize; SetZoom switches it to StretchImage and sets an explicit size.
            _pbOriginal = new PictureBox { SizeMode = PictureBoxSizeMode.AutoSize };
            _pnlOrigContainer.Controls.Add(_pbOriginal);

            Panel pnlPrevHeader = new Panel { Dock = DockStyle.Top, Height = 25, BackColor = Color.LightGray };
            // Kept as a field because later code rewrites it with the page number, mode and
            // preview size.
            _lblHeaderPrev = new Label { Text = "VORSCHAU", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(this.Font, FontStyle.Bold), ForeColor = Color.Blue };
            pnlPrevHeader.Controls.Add(_lblHeaderPrev);
            _splitView.Panel2.Controls.Add(pnlPrevHeader);

            // The viewer's own toolbar is hidden; zoom comes from the zoom slider through SetZoom.
            _pdfViewer = new PdfViewer
            {
                Dock = DockStyle.Fill,
                ShowToolbar = false
            };
            _splitView.Panel2.Controls.Add(_pdfViewer);

            // Re-applies the tool panel width after the form has received its maximised size.
            this.Load += (s, e) => {
                splitMain.SplitterDistance = SPLITTER_WIDTH;
            };
        }

        // --- HELPER: Slider & Header ---
        private Control MakeHeader(string text)
        {
            // Bold section title for the tool column.
            return new Label { Text = text, AutoSize = true, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(0, 5, 0, 2) };
        }

        /// <summary>
        /// Builds a labelled TrackBar panel. Dragging updates _settings, the label and the command
        /// line at once. Releasing the mouse rebuilds the preview only when autoUpdate is true. The
        /// TrackBar is returned through outTb so SyncUiToSettings and the preset methods can move
        /// it later.
        /// </summary>
        private Control MakeSlider(string title, int min, int max, int val, Action<int> setter, out TrackBar outTb, bool autoUpdate = true)
        {
            Panel p = new Panel { Width = MENU_WIDTH, Height = 34, Margin = new Padding(0, 0, 0, 0) };
            // The text "title: value" is the format UpdateSlider relies on when it splits off the
            // title at ':'.
            Label l = new Label { Text = $"{title}: {val}", Top = 0, AutoSize = true, Font = new Font("Segoe UI", 8F) };
            // Ticks are spaced a tenth of the range with integer division: 0 to 255 gives 25, 0 to
            // 100 gives 10.
            TrackBar t = new TrackBar { Minimum = min, Maximum = max, Value = val, Top = 12, Width = MENU_WIDTH, TickFrequency = (max - min) / 10, Height = 20 };

            // Scroll fires repeatedly while dragging; the expensive preview rebuild is left to
            // MouseUp.
            t.Scroll += (s, e) => {
                setter(t.Value);
                l.Text = $"{title}: {t.Value}";
                // Sofortiges Update der Kommandozeile bei jeder Änderung
                UpdateCmdDisplay();
                if (!autoUpdate) setter(t.Value);
            };
            // Writes the final value again on release and then, for normal sliders, recomputes the
            // preview once.
            t.MouseUp += (s, e) => {
                setter(t.Value);
                l.Text = $"{title}: {t.Value}";
                UpdateCmdDisplay();
                if (autoUpdate) RecalculatePreview();
            };

            p.Controls.Add(l);
            p.Controls.Add(t);
            // Hands the TrackBar to the caller's field while the method returns the panel to be
            // added to the layout.
            outTb = t;
            return p;
        }

        /// <summary>
        /// Pushes the current _settings into the controls, for example after auto-detection changed
        /// them. Setting TrackBar.Value from code does not raise Scroll or MouseUp, so sliders do
        /// not write back into _settings. Check boxes do raise CheckedChanged, which refreshes the
        /// command line and preview.
        /// </summary>
        private void SyncUiToSettings()
        {
            // Every UpdateSlider call tolerates a null TrackBar.
            UpdateSlider(_trAutoThresh, (int)_settings.AutoDetectionThresholdPercent);
            UpdateSlider(_trThreshold, _settings.TextThreshold);
            UpdateSlider(_trScale, _settings.BgDownscale);
            UpdateSlider(_trQuality, (int)_settings.BgQuality);
            UpdateSlider(_trSens, _settings.MaskSensitivity);
            UpdateSlider(_trWhite, _settings.BgWhiteThreshold);
            UpdateSlider(_trBgSens, _settings.BgSensitivity);
            UpdateSlider(_trSharpen, _settings.Sharpen);
            // Converts the float saturation back to the ×100 slider scale, so 1.5 becomes 150.
            UpdateSlider(_trSat, (int)(_settings.Saturation * 100));
            UpdateSlider(_trEdgeEnhance, _settings.EdgeEnhance);
            UpdateSlider(_trPosterize, _settings.PosterizationLevels);
            if (_trBlur != null) UpdateSlider(_trBlur, _settings.BlurStrength);

            UpdateSlider(_trEdgeLum, _settings.EdgeBgLumThreshold);
            UpdateSlider(_trEdgeSat, _settings.EdgeBgSatThreshold);
            if (_chkBlobs != null) _chkBlobs.Checked = _settings.RemoveBlobs;
            UpdateSlider(_trBlobSize, _settings.MaxBlobSize);
            if (_chkVectorize != null)
            {
                _chkVectorize.Checked = _settings.VectorizeBackground;
                if (_chkKeepVector != null) { _chkKeepVector.Enabled = _settings.VectorizeBackground; _chkKeepVector.Checked = _settings.KeepVector; }
                if (_chkBakeVector != null) { _chkBakeVector.Enabled = _settings.VectorizeBackground; _chkBakeVector.Checked = _settings.BakeVectorToBackground; }
            }
        }

        /// <summary>
        /// Moves a slider without its Scroll handler and rewrites the first Label in the same
        /// panel. For example, "Schärfen (0-20): 4" becomes "Schärfen (0-20): 7". TrackBar throws
        /// ArgumentOutOfRangeException if val lies outside Minimum to Maximum.
        /// </summary>
        private void UpdateSlider(TrackBar tr, int val)
        {
            // Null covers sliders not built when the call happens.
            if (tr == null) return;
            tr.Value = val;
            if (tr.Parent != null)
            {
                foreach (Control c in tr.Parent.Controls)
                {
                    if (c is Label lbl)
                    {
                        // The title is everything before the first ':'.
                        string title = lbl.Text.Split(':')[0];
                        lbl.Text = $"{title}: {val}";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the stored text profile into the sliders and _settings. Each value is written
        /// twice, because programmatic slider changes never reach the setter that MakeSlider
        /// registered.
        /// </summary>
        private void ApplyPresetText()
        {
            // Reads the current profile object from the global configuration every time, so
            // changes saved through the profile menu take effect.
            var p = MrcEngine.GlobalConfig.TextProfile;
            UpdateSlider(_trThreshold, p.TextThreshold); _settings.TextThreshold = p.TextThreshold;
            UpdateSlider(_trScale, p.BgDownscale);
            UpdateSlider(_trQuality, (int)p.BgQuality);
            UpdateSlider(_trSens, p.MaskSensitivity);
            UpdateSlider(_trWhite, p.BgWhiteThreshold);
            UpdateSlider(_trBgSens, p.BgSensitivity);
            UpdateSlider(_trSharpen, p.Sharpen);
            UpdateSlider(_trSat, (int)(p.Saturation * 100));
            UpdateSlider(_trEdgeEnhance, p.EdgeEnhance);
            UpdateSlider(_trPosterize, p.PosterizationLevels);
            if (_trBlur != null) UpdateSlider(_trBlur, p.BlurStrength);

            _settings.EdgeEnhance = p.EdgeEnhance;
            _settings.PosterizationLevels = p.PosterizationLevels;
            _settings.BgDownscale = p.BgDownscale;
            _settings.BgQuality = p.BgQuality;
            _settings.MaskSensitivity = p.MaskSensitivity;
            _settings.BgWhiteThreshold = p.BgWhiteThreshold;
            _settings.BgSensitivity = p.BgSensitivity;
            _settings.Sharpen = p.Sharpen;
            _settings.Saturation = p.Saturation;
            // Setting the opposite value first guarantees that CheckedChanged fires at least once,
            // even if the box already shows p.RemoveBlobs. That handler refreshes the command line
            // and the preview.
            if (_chkBlobs != null) _chkBlobs.Checked = !p.RemoveBlobs;
            if (_chkBlobs != null) _chkBlobs.Checked = p.RemoveBlobs;
            _settings.RemoveBlobs = p.RemoveBlobs;
            _settings.MaxBlobSize = p.MaxBlobSize;
            _settings.BlurStrength = p.BlurStrength;
            UpdateSlider(_trEdgeLum, p.EdgeBgLumThreshold);
            UpdateSlider(_trEdgeSat, p.EdgeBgSatThreshold);
            _settings.EdgeBgLumThreshold = p.EdgeBgLumThreshold;
            _settings.EdgeBgSatThreshold = p.EdgeBgSatThreshold;
            // Setting these check boxes fires their handlers, which write into _settings and
            // rebuild the preview. The assignments after this block then set the vector flags
            // straight from the profile.
            if (_chkVectorize != null)
            {
                _chkVectorize.Checked = p.VectorizeBackground;
                if (_chkKeepVector != null) { _chkKeepVector.Enabled = p.VectorizeBackground; _chkKeepVector.Checked = p.KeepVector; }
                if (_chkBakeVector != null) { _chkBakeVector.Enabled = p.VectorizeBackground; _chkBakeVector.Checked = p.BakeVectorToBackground; }
            }
            _settings.VectorizeBackground = p.VectorizeBackground;
            _settings.KeepVector = p.KeepVector;
            _settings.BakeVectorToBackground = p.BakeVectorToBackground;
            // These settings have no control on this form and are copied without any UI update.
            _settings.UseChromaSubsampling = p.UseChromaSubsampling;
            _settings.UseSmartCropping = p.UseSmartCropping;
            _settings.CroppingMinSavings = p.CroppingMinSavings;
            _settings.WatermarkText = p.WatermarkText;
        }

        /// <summary>
        /// Same pattern as ApplyPresetText for the image profile; this method leaves RemoveBlobs,
        /// MaxBlobSize and the edge thresholds unchanged.
        /// </summary>
        private void ApplyPresetImage()
        {
            var p = MrcEngine.GlobalConfig.ImageProfile;
            UpdateSlider(_trThreshold, p.TextThreshold); _settings.TextThreshold = p.TextThreshold;
            UpdateSlider(_trScale, p.BgDownscale);
            UpdateSlider(_trQuality, (int)p.BgQuality);
            UpdateSlider(_trSens, p.MaskSensitivity);
            UpdateSlider(_trWhite, p.BgWhiteThreshold);
            UpdateSlider(_trBgSens, p.BgSensitivity);
            UpdateSlider(_trSharpen, p.Sharpen);
            UpdateSlider(_trSat, (int)(p.Saturation * 100));
            UpdateSlider(_trEdgeEnhance, p.EdgeEnhance);
            UpdateSlider(_trPosterize, p.PosterizationLevels);
            if (_trBlur != null) UpdateSlider(_trBlur, p.BlurStrength);

            _settings.BgDownscale = p.BgDownscale;
            _settings.BgQuality = p.BgQuality;
            _settings.MaskSensitivity = p.MaskSensitivity;
            _settings.BgWhiteThreshold = p.BgWhiteThreshold;
            _settings.BgSensitivity = p.BgSensitivity;
            _settings.Sharpen = p.Sharpen;
            _settings.Saturation = p.Saturation;
            _settings.EdgeEnhance = p.EdgeEnhance;
            _settings.BlurStrength = p.BlurStrength;

            _settings.PosterizationLevels = p.PosterizationLevels;
            if (_chkVectorize != null)
            {
                _chkVectorize.Checked = p.VectorizeBackground;
                if (_chkKeepVector != null) { _chkKeepVector.Enabled = p.VectorizeBackground; _chkKeepVector.Checked = p.KeepVector; }
                if (_chkBakeVector != null) { _chkBakeVector.Enabled = p.VectorizeBackground; _chkBakeVector.Checked = p.BakeVectorToBackground; }
            }
            _settings.VectorizeBackground = p.VectorizeBackground;
            _settings.KeepVector = p.KeepVector;
            _settings.BakeVectorToBackground = p.BakeVectorToBackground;
            _settings.UseChromaSubsampling = p.UseChromaSubsampling;
            _settings.UseSmartCropping = p.UseSmartCropping;
            _settings.CroppingMinSavings = p.CroppingMinSavings;
            _settings.WatermarkText = p.WatermarkText;
        }

        /// <summary>
        /// Same pattern as ApplyPresetText for the second text profile, plus the JPEG2000 colour
        /// depth.
        /// </summary>
        private void ApplyPresetText2()
        {
            var p = MrcEngine.GlobalConfig.TextProfile2;
            UpdateSlider(_trThreshold, p.TextThreshold); _settings.TextThreshold = p.TextThreshold;
            UpdateSlider(_trScale, p.BgDownscale);
            UpdateSlider(_trQuality, (int)p.BgQuality);
            UpdateSlider(_trSens, p.MaskSensitivity);
            UpdateSlider(_trWhite, p.BgWhiteThreshold);
            UpdateSlider(_trBgSens, p.BgSensitivity);
            UpdateSlider(_trSharpen, p.Sharpen);
            UpdateSlider(_trSat, (int)(p.Saturation * 100));
            UpdateSlider(_trEdgeEnhance, p.EdgeEnhance);
            UpdateSlider(_trPosterize, p.PosterizationLevels);
            if (_trBlur != null) UpdateSlider(_trBlur, p.BlurStrength);

            _settings.EdgeEnhance = p.EdgeEnhance;
            _settings.PosterizationLevels = p.PosterizationLevels;
            _settings.BgDownscale = p.BgDownscale;
            _settings.BgQuality = p.BgQuality;
            _settings.MaskSensitivity = p.MaskSensitivity;
            _settings.BgWhiteThreshold = p.BgWhiteThreshold;
            _settings.BgSensitivity = p.BgSensitivity;
            _settings.Sharpen = p.Sharpen;
            _settings.Saturation = p.Saturation;
            if (_chkBlobs != null) _chkBlobs.Checked = p.RemoveBlobs;
            _settings.RemoveBlobs = p.RemoveBlobs;
            _settings.MaxBlobSize = p.MaxBlobSize;
            _settings.BlurStrength = p.BlurStrength;
            UpdateSlider(_trEdgeLum, p.EdgeBgLumThreshold);
            UpdateSlider(_trEdgeSat, p.EdgeBgSatThreshold);
            _settings.EdgeBgLumThreshold = p.EdgeBgLumThreshold;
            _settings.EdgeBgSatThreshold = p.EdgeBgSatThreshold;
            if (_chkVectorize != null)
            {
                _chkVectorize.Checked = p.VectorizeBackground;
                if (_chkKeepVector != null) { _chkKeepVector.Enabled = p.VectorizeBackground; _chkKeepVector.Checked = p.KeepVector; }
                if (_chkBakeVector != null) { _chkBakeVector.Enabled = p.VectorizeBackground; _chkBakeVector.Checked = p.BakeVectorToBackground; }
            }
            _settings.VectorizeBackground = p.VectorizeBackground;
            _settings.KeepVector = p.KeepVector;
            _settings.BakeVectorToBackground = p.BakeVectorToBackground;
            _settings.UseChromaSubsampling = p.UseChromaSubsampling;
            _settings.UseSmartCropping = p.UseSmartCropping;
            _settings.CroppingMinSavings = p.CroppingMinSavings;
            _settings.WatermarkText = p.WatermarkText;

            // Written before the slider moves, so a value not in the table stays in _settings
            // unless the slider position changes.
            _settings.Jp2ColorDepth = p.Jp2ColorDepth;
            if (_trJp2ColorDepth != null)
            {
                // Must match the jp2Colors table in the constructor entry for entry, since the
                // slider index maps through both.
                int[] colors = { 2, 8, 16, 256, 1024, 2048, 4096, 16000, -1 };
                int idx = Array.IndexOf(colors, _settings.Jp2ColorDepth);
                if (idx < 0) idx = 8; // "Max"
                // Raises ValueChanged only if the index differs. When it fires, the handler
                // overwrites _settings.Jp2ColorDepth with the table value, and a value not in the
                // table becomes -1.
                _trJp2ColorDepth.Value = idx;
            }
        }

        /// <summary>
        /// Same pattern as ApplyPresetImage for the second image profile; the JPEG2000 depth,
        /// chroma and cropping settings are left as they are.
        /// </summary>
        private void ApplyPresetImage2()
        {
            var p = MrcEngine.GlobalConfig.ImageProfile2;
            UpdateSlider(_trThreshold, p.TextThreshold); _settings.TextThreshold = p.TextThreshold;
            UpdateSlider(_trScale, p.BgDownscale);
            UpdateSlider(_trQuality, (int)p.BgQuality);
            UpdateSlider(_trSens, p.MaskSensitivity);
            UpdateSlider(_trWhite, p.BgWhiteThreshold);
            UpdateSlider(_trBgSens, p.BgSensitivity);
            UpdateSlider(_trSharpen, p.Sharpen);
            UpdateSlider(_trSat, (int)(p.Saturation * 100));
            UpdateSlider(_trEdgeEnhance, p.EdgeEnhance);
            UpdateSlider(_trPosterize, p.PosterizationLevels);
            if (_trBlur != null) UpdateSlider(_trBlur, p.BlurStrength);

            _settings.BgDownscale = p.BgDownscale;
            _settings.BgQuality = p.BgQuality;
            _settings.MaskSensitivity = p.MaskSensitivity;
            _settings.BgWhiteThreshold = p.BgWhiteThreshold;
            _settings.BgSensitivity = p.BgSensitivity;
            _settings.Sharpen = p.Sharpen;
            _settings.Saturation = p.Saturation;
            _settings.EdgeEnhance = p.EdgeEnhance;
            _settings.BlurStrength = p.BlurStrength;

            _settings.PosterizationLevels = p.PosterizationLevels;

            if (_chkVectorize != null)
            {
                _chkVectorize.Checked = p.VectorizeBackground;
                if (_chkKeepVector != null) { _chkKeepVector.Enabled = p.VectorizeBackground; _chkKeepVector.Checked = p.KeepVector; }
                if (_chkBakeVector != null) { _chkBakeVector.Enabled = p.VectorizeBackground; _chkBakeVector.Checked = p.BakeVectorToBackground; }
            }
            _settings.VectorizeBackground = p.VectorizeBackground;
            _settings.KeepVector = p.KeepVector;
            _settings.BakeVectorToBackground = p.BakeVectorToBackground;
            _settings.WatermarkText = p.WatermarkText;
        }

        /// <summary>
        /// Replaces the file list with the chosen files and shows the first one. With multiselect,
        /// OpenFileDialog.FileName is the first selected file. After a successful load, that file
        /// is opened again as the original, the viewer split is set to half its width, and the
        /// command line and preview are rebuilt. If the first file cannot be read, the method
        /// returns with the new list but without changing the shown image.
        /// </summary>
        private void BtnLoad_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog()) { ofd.Filter = "Bilder|*.tif;*.jpg;*.png|Alle|*.*"; ofd.Multiselect = true; if (ofd.ShowDialog() == DialogResult.OK)
                {
                    _currentFiles.Clear();
                    _currentFiles.AddRange(ofd.FileNames);
                    _currentIndex = 0;

                    if (!LoadCurrentImage()) return;

                    _currentFile = ofd.FileName;
                    if (_originalBitmap != null) _originalBitmap.Dispose();
                    _originalBitmap = new Bitmap(_currentFile); _pbOriginal.Image = _originalBitmap; if (_splitView.Width > 0) _splitView.SplitterDistance = _splitView.Width / 2; UpdateCmdDisplay(); RecalculatePreview(); } } }

        /// <summary>
        /// Moves by direction (-1 or +1). A target outside 0 to Count-1 is ignored, so nothing
        /// happens at either end.
        /// </summary>
        private void Navigate(int direction)
        {
            int newIndex = _currentIndex + direction;
            if (newIndex >= 0 && newIndex < _currentFiles.Count)
            {
                _currentIndex = newIndex;
                LoadCurrentImage();
            }
        }

        /// <summary>
        /// Loads _currentFiles[_currentIndex], refreshes counters and buttons, and in Auto mode
        /// detects and applies per-page settings. Returns false on an empty list, an index out of
        /// range, or a file that cannot be opened as a Bitmap.
        /// </summary>
        private bool LoadCurrentImage()
        {
            if (_currentFiles.Count == 0 || _currentIndex < 0 || _currentIndex >= _currentFiles.Count) return false;

            // An unreadable file is reported and also leaves the current image untouched.
            Bitmap loaded;
            try { loaded = new Bitmap(_currentFiles[_currentIndex]); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return false; }
            // The old bitmap is disposed only after the new one loaded, so a failed load keeps the
            // old image valid.
            if (_originalBitmap != null) _originalBitmap.Dispose();

            _currentFile = _currentFiles[_currentIndex];
            _originalBitmap = loaded;
            _pbOriginal.Image = _originalBitmap;

            _lblHeaderPrev.Text = $"VORSCHAU ({_currentIndex + 1}/{_currentFiles.Count})";
            _lblPageCount.Text = $"{_currentIndex + 1} / {_currentFiles.Count}";

            _btnPrev.Enabled = _currentIndex > 0;
            // For three files at index 2, Next is disabled and Prev enabled.
            _btnNext.Enabled = _currentIndex < _currentFiles.Count - 1;

            // --- SMART AUTO-MODE PER PAGE ---
            if (_settings.Mode == ProcessingMode.Auto)
            {
                // Detection uses the page's own pixels, so each page of a batch can choose text or
                // image settings.
                ProcessingMode detected = MrcEngine.DetectContentMode(_originalBitmap, _settings.AutoDetectionThresholdPercent);
                MrcEngine.ApplySettingsForMode(_settings, detected);
                // Brings the sliders in line with the settings just applied by the engine;
                // RecalculatePreview replaces the status text set below almost at once.
                SyncUiToSettings();
                _lblStatus.Text = $"Auto-Detect: {detected}";
            }

            UpdateCmdDisplay();
            RecalculatePreview();
            return true;
        }

        /// <summary>
        /// Renders the current page through MrcEngine into an in-memory PDF and shows it in
        /// PdfiumViewer. Runs on the UI thread and blocks it during conversion. It does nothing
        /// until a bitmap is loaded.
        /// </summary>
        private void RecalculatePreview()
        {
            if (_originalBitmap == null) return;

            // VISUELLES FEEDBACK START
            _lblStatus.Text = $"Berechne Seite {_currentIndex + 1}...";
            if (_pnlBusy != null)
            {
                // Update repaints the light now, and DoEvents lets the status label paint before
                // the long, blocking conversion starts.
                _pnlBusy.BackColor = Color.Red;
                _pnlBusy.Update();
            }
            Application.DoEvents();

            try
            {
                // The previous document and its stream are released before a new stream replaces
                // them. The viewer keeps showing the old document until Document is reassigned
                // below, or cleared when the page fails.
                if (_currentPdfDoc != null) _currentPdfDoc.Dispose();
                if (_currentPdfStream != null) _currentPdfStream.Dispose();
                // A fresh stream for every rebuild; it backs the new PdfDocument until the next
                // rebuild disposes both.
                _currentPdfStream = new MemoryStream();

                // Layer aus Combobox lesen (0=Gesamt, 1=Maske, 2=Hintergrund)
                int layerIndex = _cmbLayer != null ? _cmbLayer.SelectedIndex : 0;

                // Mode ermitteln
                ProcessingMode mode = _settings.Mode;
                // Detection here only picks the mode name for the labels; the conversion receives
                // _settings as they are.
                if (mode == ProcessingMode.Auto)
                {
                    mode = MrcEngine.DetectContentMode(_originalBitmap, _settings.AutoDetectionThresholdPercent);
                }

                // WICHTIG: Hier wird die Vorschau __als PDF__ erstellt!
                MrcEngine.ConvertToMrcStream(_currentFile, _currentPdfStream, _settings, layerIndex);

                // Metriken berechnen
                double sizeKB = _currentPdfStream.Length / 1024.0;
                // TextOptimized gives TEXT, TextOptimized2 gives TEXT 2, ImageOptimized2 gives
                // GRAFIK 2, and any other mode gives GRAFIK.
                string modeStr = (mode == ProcessingMode.TextOptimized ? "TEXT" : (mode == ProcessingMode.TextOptimized2 ? "TEXT 2" : (mode == ProcessingMode.ImageOptimized2 ? "GRAFIK 2" : "GRAFIK"))); // Mode string for preview

                // Update Header mit Infos
                _lblHeaderPrev.Text = $"VORSCHAU ({modeStr}): {sizeKB:0} KB";

                // Load PDF into PdfiumViewer
                _currentPdfDoc = PdfDocument.Load(_currentPdfStream);
                // Assigning the new document drops the viewer's reference to the disposed one.
                _pdfViewer.Document = _currentPdfDoc;
                // A new document arrives at the viewer's default zoom, so the stored factor is
                // applied again.
                SetZoom(_zoomFactor); // Zoom erneut anwenden

                _lblStatus.Text = $"Bereit. (Modus: {modeStr})";
                if (_pnlBusy != null) _pnlBusy.BackColor = Color.LightGreen;
            }

            catch (Exception ex)
            {
                // A failed page leaves neither a disposed document in the viewer nor the busy state.
                _pdfViewer.Document = null;
                // The viewer is cleared first, so it never holds a disposed document.
                if (_currentPdfDoc != null) _currentPdfDoc.Dispose();
                _currentPdfDoc = null;
                _lblStatus.Text = "Fehler bei der Berechnung.";
                if (_pnlBusy != null) _pnlBusy.BackColor = Color.LightGreen;
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Sizes the original so that it matches the PDF preview, where one unit is 1/72 inch, then
        /// sets the PDF renderer to the same factor. Example: a 2480 px wide scan at 300 dpi and
        /// zoom 1.0 gives 2480 × 72/300 ≈ 595 px.
        /// </summary>
        private void SetZoom(double zoom)
        {
            _zoomFactor = zoom;

            // 1. Original Größe rechnen (72 DPI Annahme)
            if (_originalBitmap != null)
            {
                float dpi = _originalBitmap.HorizontalResolution;
                // A missing or zero resolution is treated as 96 dpi.
                if (dpi < 1) dpi = 96;
                double scale = 72.0 / dpi;
                int newW = (int)(_originalBitmap.Width * zoom * scale);
                int newH = (int)(_originalBitmap.Height * zoom * scale);
                // Keeps the picture at least 10 × 10 px at very small zoom.
                if (newW < 10) newW = 10;
                if (newH < 10) newH = 10;

                // StretchImage makes the bitmap scale to the size set next instead of its natural
                // size.
                _pbOriginal.SizeMode = PictureBoxSizeMode.StretchImage;
                _pbOriginal.Size = new Size(newW, newH);
            }

            // 2. PDF Zoom setzen
            if (_pdfViewer.Document != null && _pdfViewer.Renderer != null)
            {
                // The renderer exists only after a document has been loaded, hence the test.
                _pdfViewer.Renderer.Zoom = _zoomFactor;
            }
        }

        /// <summary>
        /// Builds a command line equivalent to the current settings and shows it in the read-only
        /// box, where a click selects everything for copying. It does not touch the preview.
        /// </summary>
        private void UpdateCmdDisplay()
        {
            string appName = AppDomain.CurrentDomain.FriendlyName;
            System.Text.StringBuilder inputs = new System.Text.StringBuilder();

            if (_currentFiles != null && _currentFiles.Count > 0)
            {
                foreach (var f in _currentFiles)
                {
                    // Only file names, without directories, are quoted into the command.
                    inputs.Append($"\"{Path.GetFileName(f)}\" ");
                }
            }
            else
            {
                // Without any file list, the current file or a placeholder name stands in as the
                // input.
                string input = _currentFile != null ? Path.GetFileName(_currentFile) : "Input.tif";
                inputs.Append($"\"{input}\" ");
            }

            // Bestimme Output Name
            string output = "Output.pdf";
            if (_currentFiles != null && _currentFiles.Count > 0) {
                string firstName = Path.GetFileNameWithoutExtension(_currentFiles[0]);
                // Files "a.tif" and "b.tif" give "a_batch.pdf"; a single "a.tif" gives "a.pdf".
                output = _currentFiles.Count > 1 ? firstName + "_batch.pdf" : firstName + ".pdf";
            } else if (_currentFile != null) {
                output = Path.GetFileNameWithoutExtension(_currentFile) + ".pdf";
            }

            // Invariant culture keeps a decimal point whatever the system locale: 1.5 becomes
            // "1.50", never "1,50".
            string saturation = _settings.Saturation.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

            // Auto maps to auto, TextOptimized to text, and any other mode to image.
            string mode = (_settings.Mode == ProcessingMode.Auto ? "auto" : (_settings.Mode == ProcessingMode.TextOptimized ? "text" : "image"));

            // Build full command string analogous to MrcSettings.ToString() logic
            string cmd = $"{appName} {inputs}\"{output}\" --mode {mode}" +
                         $" --threshold {_settings.TextThreshold}" +
                         $" --sens {_settings.MaskSensitivity}" +
                         $" --scale {_settings.BgDownscale}" +
                         $" --quality {_settings.BgQuality}" +
                         $" --sat {saturation}" +
                         $" --edge {_settings.EdgeEnhance}" +
                         $" --white {_settings.BgWhiteThreshold}" +
                         $" --bgsens {_settings.BgSensitivity}" +
                         $" --sharpen {_settings.Sharpen}" +
                         $" --blur {_settings.BlurStrength}" +
                         $" --posterize {_settings.PosterizationLevels}" +
                         (_settings.RemoveBlobs ? " --noblobs" : "") +
                         (_settings.VectorizeBackground ? " --vectorize" : "") +
                         (_settings.KeepVector ? " --keepvector" : "") +
                         (_settings.BakeVectorToBackground ? " --bakevector" : "") +
                         $" --blobsize {_settings.MaxBlobSize}" +
                         (_settings.CreatePdfA ? " --pdfa" : "");

            // Guarded because slider and check-box handlers can call this method while the form is
            // still being built.
            if (_txtCmd != null) _txtCmd.Text = cmd;


        }

        /// <summary>
        /// Converts every loaded file, in list order, into one PDF with the current _settings. It
        /// does nothing when no files are loaded, and any engine error is logged and shown without
        /// closing the form.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (_currentFiles.Count == 0) return;

            // Suggests the first file's name with "_batch.pdf", like the batch output name in
            // UpdateCmdDisplay.
            string suggestedName = Path.GetFileNameWithoutExtension(_currentFiles[0]) + "_batch.pdf";

            using (var sfd = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = suggestedName })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    this.Cursor = Cursors.WaitCursor;
                    _lblStatus.Text = "Verarbeite alle Seiten...";
                    // Lets the wait cursor and status text paint before the blocking batch
                    // conversion.
                    Application.DoEvents();

                    try
                    {
                        MrcEngine.ConvertBatchToMrc(_currentFiles, sfd.FileName, _settings);

                        this.Cursor = Cursors.Default;
                        _lblStatus.Text = "Fertig.";
                        MessageBox.Show($"Gespeichert!\n{_currentFiles.Count} Seiten verarbeitet.");
                    }
                    catch (Exception ex)
                    {
                        // The cursor is restored on failure as well as on success.
                        this.Cursor = Cursors.Default;
                        Logger.Error("Fehler beim Speichern (GUI)", ex);
                        MessageBox.Show("Fehler beim Speichern:\n" + ex.Message);
                    }
                }
            }
        }
    }
}

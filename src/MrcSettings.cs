namespace CustomMrcCompressor
{
    /// <summary>
    /// All tuning of one conversion. The saved profiles are instances of this class, so every
    /// property is also written to the settings file.
    /// </summary>
    public class MrcSettings
    {
        public ProcessingMode Mode { get; set; } = ProcessingMode.Auto;
        /// <summary>
        /// Share of picture-like pixels (percent) above which Auto treats a page as graphics.
        /// </summary>
        public float AutoDetectionThresholdPercent { get; set; } = 10f;

        // Mask
        public byte TextThreshold { get; set; } = 160;
        public int MaskSensitivity { get; set; } = 40;
        public bool RemoveBlobs { get; set; } = false;
        public int MaxBlobSize { get; set; } = 2000;

        // Background
        public int BgDownscale { get; set; } = 3;
        public long BgQuality { get; set; } = 35;
        public byte BgWhiteThreshold { get; set; } = 225;
        public int BgSensitivity { get; set; } = 50;
        /// <summary>
        /// Factor; 1 leaves the colours unchanged.
        /// </summary>
        public float Saturation { get; set; } = 1.0f;
        public int EdgeEnhance { get; set; } = 0;
        public int Sharpen { get; set; } = 0;
        public int BlurStrength { get; set; } = 0;
        public int PosterizationLevels { get; set; } = 32;
        /// <summary>
        /// Colours of the JPEG 2000 background; -1 keeps them all.
        /// </summary>
        public int Jp2ColorDepth { get; set; } = 256;
        public bool UseChromaSubsampling { get; set; } = true;
        public bool UseSmartCropping { get; set; } = true;
        /// <summary>
        /// Percent of the background area that cropping must save to be used.
        /// </summary>
        public int CroppingMinSavings { get; set; } = 20;
        public string WatermarkText { get; set; } = "";

        // Silhouette
        public int EdgeBgLumThreshold { get; set; } = 180;
        public int EdgeBgSatThreshold { get; set; } = 40;

        // Vectorization
        public bool VectorizeBackground { get; set; } = false;
        public bool KeepVector { get; set; } = false;
        public bool BakeVectorToBackground { get; set; } = false;

        public bool CreatePdfA { get; set; } = false;

        public MrcSettings Clone()
        {
            return (MrcSettings)MemberwiseClone();
        }
    }
}

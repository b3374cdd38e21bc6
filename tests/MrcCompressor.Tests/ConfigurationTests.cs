/*
 * Checks that MrcEngine's shared static configuration survives a save and a load, that a file
 * which cannot be parsed gives the defaults, and that ApplySettingsForMode copies one mode's
 * profile into a settings object. Every test changes MrcEngine.GlobalConfig, so Dispose, which
 * xUnit calls after each test, deletes the saved file and reloads, which keeps one test's values
 * out of the next.
 */
using System;
using System.IO;
using CustomMrcCompressor;
using Xunit;

namespace MrcCompressor.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// The configuration file the engine reads and writes, beside the test binaries.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MrcConfig.xml");

        public void Dispose()
        {
            File.Delete(ConfigFile);
            MrcEngine.LoadConfiguration();
        }

        [Fact]
        public void SavedProfileIsReadBackAtTheNextStart()
        {
            MrcEngine.GlobalConfig.ImageProfile2 = new MrcSettings { BgQuality = 77, PosterizationLevels = 9 };
            MrcEngine.GlobalConfig.AutoThresholdPercent = 33;
            MrcEngine.SaveConfiguration();

            MrcEngine.LoadConfiguration();

            Assert.Equal(77, MrcEngine.GlobalConfig.ImageProfile2.BgQuality);
            Assert.Equal(9, MrcEngine.GlobalConfig.ImageProfile2.PosterizationLevels);
            Assert.Equal(33f, MrcEngine.GlobalConfig.AutoThresholdPercent);
        }

        [Fact]
        public void UnreadableConfigurationGivesTheDefaults()
        {
            // Text that is not XML makes the load fail, and the expected result is the profile a
            // new MrcConfig holds.
            File.WriteAllText(ConfigFile, "kein XML");

            MrcEngine.LoadConfiguration();

            Assert.Equal(new MrcConfig().TextProfile.BgDownscale, MrcEngine.GlobalConfig.TextProfile.BgDownscale);
        }

        [Theory]
        [InlineData(ProcessingMode.TextOptimized, 11)]
        [InlineData(ProcessingMode.ImageOptimized, 12)]
        [InlineData(ProcessingMode.TextOptimized2, 13)]
        [InlineData(ProcessingMode.ImageOptimized2, 14)]
        public void ApplySettingsForModeCopiesThatModesProfile(ProcessingMode mode, int sharpen)
        {
            // Each profile gets its own Sharpen value, so the asserted number shows which profile
            // was copied.
            MrcEngine.GlobalConfig.TextProfile.Sharpen = 11;
            MrcEngine.GlobalConfig.ImageProfile.Sharpen = 12;
            MrcEngine.GlobalConfig.TextProfile2.Sharpen = 13;
            MrcEngine.GlobalConfig.ImageProfile2.Sharpen = 14;
            var s = new MrcSettings { Mode = ProcessingMode.Auto, AutoDetectionThresholdPercent = 42, CreatePdfA = true };

            MrcEngine.ApplySettingsForMode(s, mode);

            Assert.Equal(sharpen, s.Sharpen);
            // Mode, the auto threshold and the PDF/A flag belong to the run, and copying a profile
            // leaves them as they were.
            Assert.Equal(ProcessingMode.Auto, s.Mode);
            Assert.Equal(42f, s.AutoDetectionThresholdPercent);
            Assert.True(s.CreatePdfA);
        }
    }
}

using CustomMrcCompressor;
using Xunit;

namespace MrcCompressor.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SavedProfileIsReadBackAtTheNextStart()
        {
            MrcEngine.LoadConfiguration();
            var saved = new MrcSettings { BgQuality = 77, PosterizationLevels = 9 };
            MrcEngine.GlobalConfig.ImageProfile2 = saved.Clone();
            MrcEngine.GlobalConfig.AutoThresholdPercent = 33;
            MrcEngine.SaveConfiguration();
            try
            {
                MrcEngine.LoadConfiguration();
                Assert.Equal(77, MrcEngine.GlobalConfig.ImageProfile2.BgQuality);
                Assert.Equal(9, MrcEngine.GlobalConfig.ImageProfile2.PosterizationLevels);
                Assert.Equal(33f, MrcEngine.GlobalConfig.AutoThresholdPercent);
            }
            finally
            {
                System.IO.File.Delete(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "MrcConfig.xml"));
                MrcEngine.LoadConfiguration();
            }
        }
    }
}

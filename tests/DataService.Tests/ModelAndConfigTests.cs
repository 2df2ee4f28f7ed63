/*
 * Checks how AutoGetData.getModelSizeFromModel takes a size out of a model string, and how
 * AppConfig reads defaults and writes keys to config.txt in the application base directory.
 */
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DataService.Tests
{
    public class ModelSizeTests
    {
        /// <summary>
        /// The cases show that the size is not simply every digit. 3512 gives 35 and 1234 gives
        /// 123, and a model with no digits gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("BCD-215WDPV", "215")]
        [InlineData("KFR-3512GW", "35")]
        [InlineData("XQG1234", "123")]
        [InlineData("ABC-WD", "")]
        public void getModelSizeFromModel_ReadsTheSizeOrNothing(string model, string size)
        {
            Assert.Equal(size, AutoGetData.getModelSizeFromModel(model));
        }
    }

    public class AppConfigTests
    {
        static string ConfigText()
        {
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.txt"), Encoding.UTF8);
        }

        [Fact]
        public void AppConfig_MissingKeyReadsItsDefault()
        {
            Assert.Equal("dataservice.exe", AppConfig.MainExe);
            Assert.True(AppConfig.WriteLog);
        }

        [Fact]
        public void AppConfig_WithNoConfigFileKeysReadTheirDefaults()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "config.txt");
            // The file is moved back with overwrite set, so restoring works even if a config.txt
            // exists again by then.
            File.Move(config, config + ".away");
            try
            {
                Assert.Equal("1.0.0", AppConfig.Version);
                Assert.Equal("", AppConfig.Area);
            }
            finally
            {
                File.Move(config + ".away", config, true);
            }
        }

        [Fact]
        public void AppConfig_ValueSetIsWrittenToTheFileOnce()
        {
            AppConfig.CompanyName = "甲公司";
            AppConfig.CompanyName = "乙公司";

            Assert.Equal("乙公司", AppConfig.CompanyName);
            // Exactly one whole companyname line with the last value, and no trace of the first
            // value, show that the setter replaces the key's line rather than adding a new one.
            Assert.Single(Regex.Matches(ConfigText(), "\r\ncompanyname=乙公司(\r\n|$)"));
            Assert.DoesNotContain("甲公司", ConfigText());
        }

        [Fact]
        public void AppConfig_VKeyIsMadeOnceAndKept()
        {
            string key = AppConfig.VKey;

            Assert.False(string.IsNullOrEmpty(key));
            Assert.Equal(key, AppConfig.VKey);
            // The key must be the same on a second read and appear on exactly one vkey line, so it
            // is made once and then read from the file.
            Assert.Single(Regex.Matches(ConfigText(), "vkey=" + Regex.Escape(key) + "(\r\n|$)"));
        }
    }
}

/*
 * Checks that SetCalcHeapSize writes app.heapsize.max as True or False into edkoko.ini beside the
 * assembly without losing other keys, and that ReadValue and ReadValueInt return their defaults.
 */
using System.IO;
using Xunit;

namespace edkoko
{
    public class CfgTests
    {
        [Fact]
        public void CalcHeapSizeIsKeptInTheIniFileBesideOtherKeys()
        {
            var cfg = new Cfg();
            cfg.WriteValue("other.key", "kept");

            AppStarter.SetCalcHeapSize(true);
            Assert.Equal("True", new Cfg().ReadValue("app.heapsize.max", "false"));
            AppStarter.SetCalcHeapSize(false);

            Assert.Equal("False", new Cfg().ReadValue("app.heapsize.max", "true"));
            Assert.Equal("kept", cfg.ReadValue("other.key", "default"));
            Assert.Equal("default", cfg.ReadValue("absent.key", "default"));
            // "kept" is not a number, so the int read returns 42.
            Assert.Equal(42, cfg.ReadValueInt("other.key", 42));
            Assert.Contains("app.heapsize.max=False", File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Cfg).Assembly.Location), "edkoko.ini")));
        }
    }
}

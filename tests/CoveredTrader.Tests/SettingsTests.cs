using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CoveredTrader.Tests
{
    public class SettingsTests
    {
        // {dir}\userSetup.ini, named as the program names it, in a folder of its own
        private static string NewUserSetup(out string file)
        {
            string dir = Path.Combine(Path.GetTempPath(), "userSetup" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "userSetup.ini");
            return string.Format(@"{0}\userSetup.ini", dir);
        }

        [Fact]
        public void MissingKeyGivesEmptyDefault()
        {
            var ini = new IniFile(NewUserSetup(out string file));
            Assert.Equal(string.Empty, ini.IniReadValue("UserSetup", "edid"));

            ini.IniWriteValue("UserSetup", "edpw", "pw");
            Assert.True(File.Exists(file));
            Assert.Equal(string.Empty, ini.IniReadValue("UserSetup", "edid"));
            Assert.Equal(string.Empty, ini.IniReadValue("CheckSetup", "edpw"));
        }

        [Fact]
        public void RewriteReplacesValueAndKeepsOtherKeys()
        {
            var ini = new IniFile(NewUserSetup(out string file));
            ini.IniWriteValue("UserSetup", "edid", "A123456789");
            ini.IniWriteValue("UserSetup", "edfuturesAccount", "期貨-F020000-1234567");
            ini.IniWriteValue("CheckSetup", "edoptZone", "H");
            // section and key names without case, as on Windows
            ini.IniWriteValue("usersetup", "EDID", "B987654321");

            Assert.Equal("B987654321", ini.IniReadValue("UserSetup", "edid"));
            Assert.Equal("期貨-F020000-1234567", ini.IniReadValue("UserSetup", "edfuturesAccount"));
            Assert.Equal("H", ini.IniReadValue("CheckSetup", "edoptZone"));
            Assert.Single(File.ReadAllLines(file).Where(l => l.StartsWith("EDID=", StringComparison.OrdinalIgnoreCase)));
        }
    }
}

/*
 * Drives the shared form to write its ini settings and read them back, and checks the IniFile
 * wrapper directly on files of its own. The round-trip test first takes a copy of the real
 * userSetup.ini beside the assembly and of the form's box values. Its finally block always puts
 * both back, so later tests in the collection find the form as they left it. The numeric-box test
 * reads the config XML after the change instead of asking the form. The two IniFile tests each
 * build a fresh file through NewUserSetup, so they share no state with the form or with each
 * other.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace CoveredTrader.Tests
{
    // Settings that persist: userSetup.ini through IniFile (kernel32's profile functions, the
    // stubs/kernel32 stand-in under Mono) and the numeric boxes in the app config.
    [Collection("Form")]
    public class SettingsTests
    {
        /// <summary>
        /// The fixture of the "Form" collection. xUnit runs the tests of one collection one at a
        /// time, and these tests need that because they all change the same form.
        /// </summary>
        readonly FormFixture f;

        public SettingsTests(FormFixture fixture) { f = fixture; }

        /// <summary>
        /// Shorthand for reading a named member of the form through the fixture.
        /// </summary>
        T Get<T>(string name) => f.Get<T>(name);

        // {dir}\userSetup.ini, named as the program names it, in a folder of its own
        static string NewUserSetup(out string file)
        {
            // A random hex folder name on every call means two tests never write to the same ini
            // file.
            string dir = Path.Combine(Path.GetTempPath(), "userSetup" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "userSetup.ini");
            // Returns the path with a backslash separator, as the program builds it. The out file
            // is built with Path.Combine, and the test uses it for File.Exists and
            // File.ReadAllLines.
            return string.Format(@"{0}\userSetup.ini", dir);
        }

        [Fact]
        public void UserSetupWrittenAtDisconnectComesBackAtStart()
        {
            // The userSetup.ini beside the program's assembly, which iniFiles_Write overwrites.
            string file = Path.Combine(Path.GetDirectoryName(typeof(CoveredTrader).Assembly.Location), "userSetup.ini");
            // Null marks a file that did not exist before the test, so the finally block deletes
            // what the test wrote instead of writing bytes back.
            byte[] saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
            var exitTime = f.Ui(() => Get<DateTimePicker>("dtExitTime").Value);
            // The items are copied to an array now because the first step clears the combo box.
            var accounts = f.Ui(() => Get<ComboBox>("cbFuturesAccount").Items.Cast<object>().ToArray());
            int account = f.Ui(() => Get<ComboBox>("cbFuturesAccount").SelectedIndex);
            try
            {
                // first run: typed, ticked, 100 zone, exit time, account; written at disconnect
                f.Ui(() =>
                {
                    Get<TextBox>("txId").Text = "A123456789";
                    Get<TextBox>("txPw").Text = "密碼1234";
                    foreach (var chk in new[] { "chkExecuteTest", "chkAutoLogin", "chkAutoExecute", "chkDueOut" }) Get<CheckBox>(chk).Checked = true;
                    Get<RadioButton>("rbOpt100").Checked = true;
                    Get<DateTimePicker>("dtExitTime").Value = DateTime.Today.AddHours(5.5);
                    // chosen from the accounts the link listed
                    Get<ComboBox>("cbFuturesAccount").Items.Clear();
                    Get<ComboBox>("cbFuturesAccount").Items.Add("期貨-F002000-2345678");
                    Get<ComboBox>("cbFuturesAccount").SelectedIndex = 0;
                    // Runs in the same UI action as the edits above, so the write sees every value
                    // just set.
                    f.Call("iniFiles_Write");
                });

                // next start: the boxes as the designer leaves them, then read
                f.Ui(() =>
                {
                    // The chained assignment empties both boxes, so any value seen after
                    // iniFiles_Read can only have come from the file.
                    Get<TextBox>("txId").Text = Get<TextBox>("txPw").Text = string.Empty;
                    foreach (var chk in new[] { "chkExecuteTest", "chkAutoLogin", "chkAutoExecute", "chkDueOut" }) Get<CheckBox>(chk).Checked = false;
                    // Radio buttons in one group clear each other. Checking rbOpt50 unticks
                    // rbOpt100, so the read has to tick it again for the assert below to pass.
                    Get<RadioButton>("rbOpt50").Checked = true;
                    Get<DateTimePicker>("dtExitTime").Value = DateTime.Today.AddHours(6);
                    f.Call("iniFiles_Read");
                });

                Assert.Equal("A123456789", f.Ui(() => Get<TextBox>("txId").Text));
                Assert.Equal("密碼1234", f.Ui(() => Get<TextBox>("txPw").Text));
                // the password is not kept in plain text
                Assert.NotEqual("密碼1234", f.Get<IniFile>("initSetup").IniReadValue("UserSetup", "edpw"));
                Assert.All(new[] { "chkExecuteTest", "chkAutoLogin", "chkAutoExecute", "chkDueOut" }, chk => Assert.True(f.Ui(() => Get<CheckBox>(chk).Checked), chk));
                Assert.True(f.Ui(() => Get<RadioButton>("rbOpt100").Checked));
                // The 100 zone picked by rbOpt100 must also reach the form's setupExeLevel field,
                // not only the radio button.
                Assert.Equal(100, f.Get<int>("setupExeLevel"));
                // AddHours(5.5) on today is 05:30:00, so the read must give HHmmss "053000" over
                // the 06:00 set just before it.
                Assert.Equal("053000", f.Ui(() => Get<DateTimePicker>("dtExitTime").Value.ToString("HHmmss")));
                // what the next link reselects (initalAccount)
                Assert.Equal("期貨-F002000-2345678", f.Get<IniFile>("initSetup").IniReadValue("UserSetup", "edfuturesAccount"));
            }
            finally
            {
                f.Ui(() =>
                {
                    // Puts the UI back to the values captured before the try, including the
                    // original account list and its selected index.
                    Get<TextBox>("txId").Text = Get<TextBox>("txPw").Text = string.Empty;
                    Get<ComboBox>("cbFuturesAccount").Items.Clear();
                    Get<ComboBox>("cbFuturesAccount").Items.AddRange(accounts);
                    Get<ComboBox>("cbFuturesAccount").SelectedIndex = account;
                    foreach (var chk in new[] { "chkExecuteTest", "chkAutoLogin", "chkAutoExecute", "chkDueOut" }) Get<CheckBox>(chk).Checked = false;
                    Get<RadioButton>("rbOpt50").Checked = true;
                    Get<DateTimePicker>("dtExitTime").Value = exitTime;
                });
                // Runs even when an assert failed, so the real ini file is always returned to its
                // earlier bytes or removed.
                if (saved == null) File.Delete(file); else File.WriteAllBytes(file, saved);
            }
        }

        [Fact]
        public void NumericBoxesReachTheConfigReadAtStart()
        {
            // the file the form's settings are read from at start
            string config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Loads the config file afresh on every call, so it sees what the form wrote. It
            // returns the value of the first add element whose key matches, and First throws if
            // the key is absent.
            string Setting(string key) => XDocument.Load(config).Descendants("add").First(a => (string)a.Attribute("key") == key).Attribute("value").Value;
            var boxes = new[] { "numMinCharge", "numOptionGap", "numFuturesGap", "numShortTerm", "numLongTerm" };
            var keys = new[] { "SetupMinCharge", "SetupOptionGap", "SetupFuturesGap", "SetupShortTerm", "SetupLongTerm" };
            var before = f.Ui(() => boxes.Select(b => Get<NumericUpDown>(b).Value).ToArray());
            try
            {
                // Each box moves by a different step, so a value written under the wrong key would
                // not match.
                var changed = new[] { before[0] + 5, before[1] + 100, before[2] + 10, before[3] + 1, before[4] + 5 };
                f.Ui(() => { for (int i = 0; i < boxes.Length; i++) Get<NumericUpDown>(boxes[i]).Value = changed[i]; });

                // Boxes and keys are paired by position. The decimal's ToString text must equal
                // the stored value for every key.
                Assert.Equal(changed.Select(v => v.ToString()), keys.Select(Setting));
            }
            finally
            {
                // Puts every box back to its value from before the test, in the fixed order 2, 1,
                // 0, 3, 4.
                f.Ui(() => { foreach (int i in new[] { 2, 1, 0, 3, 4 }) Get<NumericUpDown>(boxes[i]).Value = before[i]; });
            }
        }

        [Fact]
        public void MissingKeyGivesEmptyDefault()
        {
            // The ini file does not exist yet at this point, so this first read covers a missing
            // file as well as a missing key.
            var ini = new IniFile(NewUserSetup(out string file));
            Assert.Equal(string.Empty, ini.IniReadValue("UserSetup", "edid"));

            ini.IniWriteValue("UserSetup", "edpw", "pw");
            // The first write is what creates the file inside the new folder.
            Assert.True(File.Exists(file));
            Assert.Equal(string.Empty, ini.IniReadValue("UserSetup", "edid"));
            // A key written in one section is not found under another: edpw exists only under
            // UserSetup.
            Assert.Equal(string.Empty, ini.IniReadValue("CheckSetup", "edpw"));
        }

        [Fact]
        public void RewriteReplacesValueAndKeepsOtherKeys()
        {
            var ini = new IniFile(NewUserSetup(out string file));
            ini.IniWriteValue("UserSetup", "edid", "A123456789");
            ini.IniWriteValue("UserSetup", "edfuturesAccount", "期貨-F002000-2345678");
            ini.IniWriteValue("CheckSetup", "edoptZone", "H");
            // section and key names without case, as on Windows
            ini.IniWriteValue("usersetup", "EDID", "B987654321");

            Assert.Equal("B987654321", ini.IniReadValue("UserSetup", "edid"));
            Assert.Equal("期貨-F002000-2345678", ini.IniReadValue("UserSetup", "edfuturesAccount"));
            Assert.Equal("H", ini.IniReadValue("CheckSetup", "edoptZone"));
            // A single EDID line, matched without case, shows the rewrite replaced the edid entry
            // instead of adding a second one.
            Assert.Single(File.ReadAllLines(file), l => l.StartsWith("EDID=", StringComparison.OrdinalIgnoreCase));
        }
    }
}

/*
 * Checks what the form sets up when it starts, and how the two resize labels fold and unfold
 * panels. The first test waits for the start line in the log. It then checks the grid shapes, a
 * numeric setting loaded from config, and that the SQLite file beside the assembly holds both
 * strategy tables. The second test clicks each label twice and waits for the size to reach zero
 * and then return to its earlier value.
 */
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace CoveredTrader.Tests
{
    [Collection("Form")]
    public class StartTests
    {
        readonly FormFixture f;

        public StartTests(FormFixture fixture) { f = fixture; }

        [Fact]
        public void Start_LoadsSettingsBuildsGridsAndCreatesTables()
        {
            // Waits for the start line before any check, since the start work may still be running
            // after the form exists.
            Assert.True(f.WaitLog("Start CoveredTrader", 1));
            Assert.Equal(11, f.Ui(() => f.Get<DataGridView>("optionGridView").Columns.Count));
            Assert.Equal(5, f.Ui(() => f.Get<DataGridView>("futuresGridView").Rows.Count));
            Assert.Equal(500m, f.Ui(() => f.Get<NumericUpDown>("numOptionGap").Value));

            using (var conn = new SQLiteConnection($"Data Source={Path.Combine(Path.GetDirectoryName(typeof(CoveredTrader).Assembly.Location), "SQLite.db")}"))
            {
                conn.Open();
                // Counts only the two named tables in sqlite_master, so other tables in the file
                // do not change the result.
                var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN ('ExecuteStatus','CoveredStrategy')", conn);
                // The SQLite provider returns the count as a long, hence 2L.
                Assert.Equal(2L, cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void ResizeLabels_FoldAndUnfoldPanels()
        {
            var plOption = f.Get<Panel>("plOption");
            // The height before folding, which the second click must restore exactly.
            int height = f.Ui(() => plOption.Height);
            f.Ui(() => f.Call("lbResizeHeight_Click", null, null));
            // Polls for up to five seconds, since the fold may not be finished when the handler
            // returns.
            Assert.True(f.WaitFor(() => plOption.Height == 0, 5));
            f.Ui(() => f.Call("lbResizeHeight_Click", null, null));
            Assert.True(f.WaitFor(() => plOption.Height == height, 5));

            var tcViewer = f.Get<TabControl>("tcViewer");
            // The width before folding, which the second width click must give back.
            int width = f.Ui(() => tcViewer.Width);
            f.Ui(() => f.Call("lbResizeWidth_Click", null, null));
            Assert.True(f.WaitFor(() => tcViewer.Width == 0, 5));
            f.Ui(() => f.Call("lbResizeWidth_Click", null, null));
            Assert.True(f.WaitFor(() => tcViewer.Width == width, 5));
        }
    }
}

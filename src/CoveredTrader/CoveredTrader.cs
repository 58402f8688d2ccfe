/*
 * Main trading form: it sets up the layout, restores settings, the log writer and any saved
 * strategy, and runs a clock that closes and reconnects the trading session once a day.
 * CoveredTrader_Load drives startup. It scales the panels for the screen, reads the ini file,
 * rebuilds the strategy state from SQLite and ends in catchStrategyDate. catchStrategyDate works
 * out the trading day and the exit time, starts the catchCurrentTime loop once, and may call
 * link(). That loop calls catchStrategyDate again after each daily exit. Closing sets is_Exit,
 * which stops the loop and is handed to LANMEVIKProcess.
 */
using Foundation.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>Public porperties</summary>
        public static CoveredTrader coveredMethod = null;

        // initialSetup
        private IniFile initSetup;

        /// <summary>
        /// Form width (X) and height (Y) captured in MainForm_Load after the screen-height
        /// adjustment; MainForm_Resize measures growth against them.
        /// </summary>
        private float X;
        private float Y;
        /// <summary>
        /// Pixel growth of the form beyond X and Y, not a ratio; MainForm_Resize adds it to each
        /// stored base size below.
        /// </summary>
        private float scaleX;
        private float scaleY;
        /// <summary>
        /// Base sizes of the resizable controls, recorded once in MainForm_Load so that repeated
        /// resizes always add to the same starting size.
        /// </summary>
        private float plOptionHeight;
        private float plOptionGridHeight;
        private float tcViewerWidth;
        private float tcViewerHeight;
        private float tpLogWidth;
        private float tpLogHeight;
        private float logBoxWidth;
        private float plExecuteStatusWidth;
        private float plCoveredRecordWidth;
        private float plCoveredRecordHeight;
        private float tpReportWidth;
        private float tpReportHeight;
        private float plOrderReportWidth;
        private float plOrderReportHeight;
        private float tpHoldWidth;
        private float tpHoldHeight;
        private float plHoldStatusWidth;
        private float plHoldStatusHeight;

        /// <summary>
        /// Filled elsewhere and drained by ProcessUpdateOptQueue on every tick of _updateOptTimer,
        /// so producers on other threads never touch the option view directly.
        /// </summary>
        private readonly ConcurrentQueue<(int, string, double, JsonDepth)> _updateOptQueue =
            new ConcurrentQueue<(int, string, double, JsonDepth)>();

        /// <summary>
        /// Background thread running catchCurrentTime. Static, so at most one clock loop exists per
        /// process.
        /// </summary>
        private static Thread runCurrentTime;
        /// <summary>
        /// Guard set before the clock thread starts and cleared when its loop ends;
        /// catchStrategyDate checks it so its repeated calls start no second loop.
        /// </summary>
        private static bool is_RunCurrentTime = false;
        /// <summary>
        /// WinForms timer, so its Tick handler runs on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _updateOptTimer;
        private List<string> _lstLogs = new List<string>();
        /// <summary>
        /// Created with its file name; logging starts only when Start is called in
        /// CoveredTrader_Load.
        /// </summary>
        private LogWritter _logWritter = new LogWritter("_coveredLog.txt");

        // report
        private readonly SemaphoreSlim _reportsemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Report items waiting to be handled; the semaphore above has a count of one, so at most
        /// one holder at a time.
        /// </summary>
        private readonly ConcurrentQueue<OrderReport> _reportqueue =
            new ConcurrentQueue<OrderReport>();

        /// <summary>
        /// Flag kept with _reportqueue and _reportsemaphore.
        /// </summary>
        private bool _isreportProcessing;

        // hold
        private readonly SemaphoreSlim _holdsemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Hold-status items waiting to be handled, paired with _holdsemaphore, which also admits
        /// one holder at a time.
        /// </summary>
        private readonly ConcurrentQueue<HoldStatus> _holdqueue =
            new ConcurrentQueue<HoldStatus>();

        /// <summary>
        /// Flag kept with _holdqueue and _holdsemaphore.
        /// </summary>
        private bool _isholdProcessing;
        /// <summary>
        /// Rotated arrow label built in the constructor; clicking it calls lbResizeWidth_Click.
        /// </summary>
        private static RotatableLabel lbResizeWidth;

        // controls
        private System.ComponentModel.IContainer components;
        private Panel panel11;
        private ComboBox cbFuturesAccount;
        private Label label5;
        private CheckBox chkExecuteTest;
        private CheckBox chkAutoLogin;
        private Button btnLogin;
        private Button btnLink;
        private Label label1;
        private TextBox txId;
        private Button btnDislink;
        private Label label2;
        private TextBox txPw;
        private Panel panel1;
        private DateTimePicker dtExitTime;
        private Label label24;
        private CheckBox chkAutoProcess;
        private TabControl tcViewer;
        private ListBox logBox;
        private TabPage tpReport;
        private Button btnReport;
        private TabPage tpHold;
        private Panel plHoldStatus;
        private Button btnReHold;
        private Panel plFutures;
        private Label label27;
        private Label label12;
        private ComboBox cbFutYM;
        private ComboBox cbFutures;
        private TabPage tpLog;
        private Panel panel2;
        private Label lbFuturesCode;
        private Panel plOptionGrid;
        private Panel plOption;
        private Button btnClearLog;
        private Panel plFuturesGrid;
        private Panel panel5;
        private Panel panel3;
        private Label lbOptionCode;
        private ComboBox cbOptYM;
        private Label label4;
        private Label label3;
        private ComboBox cbOption;
        private Panel plOrderReport;
        private Panel plPriceDivGrid;
        private Panel plExecute;
        private CheckBox chkAutoExecute;
        private Button btnCoveredExecute;
        private Button btnRelease;
        private Button btnRunStop;
        private Panel plCoveredGrid;
        private CheckBox chkRelease;
        private Label label6;
        private TextBox txProLos;
        private TextBox txLoss;
        private TextBox txProfit;
        private ComboBox cbSetupProLos;
        private Label lbInitL;
        private Label lbInitP;
        private Button btnSetupProLos;
        private TextBox txSetupProLos;
        private NumericUpDown numExecutePlus;
        private Panel panel4;
        private Label label10;
        private ComboBox cbZoneLS;
        private Panel panel6;
        private NumericUpDown numMinCharge;
        private Label label11;
        private NumericUpDown numFuturesGap;
        private Label label13;
        private Label label14;
        private RadioButton rbOpt100;
        private RadioButton rbOpt50;
        private Label lbResizeHeight;
        private Label label15;
        private ComboBox cbCoveredType;
        private Label label9;
        private NumericUpDown numOptionGap;
        private Label label16;
        private NumericUpDown numTouchPrice;
        private Label label17;
        private Panel plCoveredRecord;
        private Panel plExecuteStatus;
        private Label label18;
        private DateTimePicker dtStatusFinal;
        private DateTimePicker dtStatusBegin;
        private Button btnStatusSerch;
        private ComboBox cbCoveredCode;
        private Button btnCoveredSerch;
        private Button btnClearCovered;
        private Button btnClearStatus;
        private Label lbSRV;
        private Button btnViewSRV;
        private ListBox srvBox;
        private Button btnClearSrv;
        private CheckBox chkDueOut;
        private Label label20;
        private Label label19;
        private NumericUpDown numLongTerm;
        private NumericUpDown numShortTerm;
        private RadioButton rbBackupIp;
        private RadioButton rbMainIp;

        //Method
        public CoveredTrader()
        {
            // Must run first: every control used below is created here.
            InitializeComponent();
            //Before watching data
            CheckForIllegalCrossThreadCalls = false;
            // Publishes this instance through the static field so other code can reach the form.
            coveredMethod = this;

            // Built in code rather than the designer because it is a RotatableLabel turned 270
            // degrees; it sits at (301, 20) inside plExecute.
            lbResizeWidth = new RotatableLabel();
            lbResizeWidth.Text = "▲";
            lbResizeWidth.RotateAngle = 270;
            lbResizeWidth.Location = new Point(301, 20);
            lbResizeWidth.Size = new Size(24, 19);
            lbResizeWidth.BackColor = Color.LightGray;
            lbResizeWidth.ForeColor = Color.Black;
            lbResizeWidth.Click += new EventHandler(lbResizeWidth_Click);
            this.plExecute.Controls.Add(lbResizeWidth);
            // Attached after the controls exist. The base sizes it relies on are filled only in
            // MainForm_Load, during the Load event.
            Resize += MainForm_Resize;

            // DoubleBuffered is a protected Control property, so reflection is used to switch it
            // on for each grid and cut flicker on frequent repaints.
            pricedivGridView.GetType().GetProperty("DoubleBuffered"
                 , BindingFlags.NonPublic |
                  BindingFlags.Instance).SetValue(pricedivGridView, true, null);
            futuresGridView.GetType().GetProperty("DoubleBuffered"
                 , BindingFlags.NonPublic |
                  BindingFlags.Instance).SetValue(futuresGridView, true, null);
            optionGridView.GetType().GetProperty("DoubleBuffered"
                 , BindingFlags.NonPublic |
                  BindingFlags.Instance).SetValue(optionGridView, true, null);
            orderReportGridView.GetType().GetProperty("DoubleBuffered"
                 , BindingFlags.NonPublic |
                  BindingFlags.Instance).SetValue(orderReportGridView, true, null);
            holdStatusGridView.GetType().GetProperty("DoubleBuffered"
                 , BindingFlags.NonPublic |
                  BindingFlags.Instance).SetValue(holdStatusGridView, true, null);

            // Polls _updateOptQueue every 100 ms. Started here, before Load, so queued updates are
            // handled as soon as the form runs.
            _updateOptTimer = new System.Windows.Forms.Timer();
            _updateOptTimer.Interval = 100;
            _updateOptTimer.Tick += (s, e) => ProcessUpdateOptQueue();
            _updateOptTimer.Start();
        }

        /// <summary>
        /// Startup sequence. The order matters: layout base sizes, then working directory, then ini
        /// values, then the log, then combo boxes, and only then the awaited strategy load, date
        /// setup, grids and timer. The first await hands control back to the UI, so everything
        /// after it runs once the strategy rows arrive.
        /// </summary>
        private async void CoveredTrader_Load(object sender, EventArgs e)
        {
            // Must run before any resize, so X, Y and the stored base sizes are ready.
            MainForm_Load();

            // Relative paths resolve against FileDir only if that directory exists; otherwise the
            // current directory is left unchanged.
            if (Directory.Exists(FileDir))
            {
                Environment.CurrentDirectory = FileDir;
            }

            // Seeds the controls from stored setup values. The user's saved checkbox choices come
            // next, from the ini file.
            chkAutoProcess.Checked = autoProcess;
            numMinCharge.Value = setupMinCharge;
            numOptionGap.Value = setupOptionGap;
            numFuturesGap.Value = setupFuturesGap;
            numShortTerm.Value = setupShortTerm;
            numLongTerm.Value = setupLongTerm;

            // ini檔
            initSetup = new IniFile(userSetup);

            // Needs initSetup, created on the line above.
            iniFiles_Read();

            // Log全域 parameter
            //parameters for external use: (_dateToday, filePath)
            _logWritter.Start(DateTime.Today.ToString("yyyyMMdd"), $"{FileDir}\\{"CoveredLogFile"}");
            // The Closing handler is attached here, so it is live only once Load has run.
            this.Closing += new System.ComponentModel.CancelEventHandler(this.CoveredTrader_Closing);

            // tie them together
            cbFutures.DrawMode = DrawMode.OwnerDrawFixed;
            // All these combo boxes share cb_DrawItem, which centres each item's text; the
            // owner-draw mode is what makes the handler run.
            cbFutures.DrawItem += cb_DrawItem;
            cbFutYM.DrawMode = DrawMode.OwnerDrawFixed;
            cbFutYM.DrawItem += cb_DrawItem;
            cbOption.DrawMode = DrawMode.OwnerDrawFixed;
            cbOption.DrawItem += cb_DrawItem;
            cbOptYM.DrawMode = DrawMode.OwnerDrawFixed;
            cbOptYM.DrawItem += cb_DrawItem;
            cbCoveredCode.DrawMode = DrawMode.OwnerDrawFixed;
            cbCoveredCode.DrawItem += cb_DrawItem;
            cbCoveredType.DrawMode = DrawMode.OwnerDrawFixed;
            cbCoveredType.DrawItem += cb_DrawItem;
            // Default selections. The restored strategy further down may replace the covered type
            // and zone.
            cbCoveredType.SelectedIndex = 0;
            cbZoneLS.SelectedIndex = 0;
            cbSetupProLos.DrawMode = DrawMode.OwnerDrawFixed;
            cbSetupProLos.DrawItem += cb_DrawItem;
            cbSetupProLos.SelectedIndex = 0;

            // Disables and then re-enables the setup controls, leaving the user setup enabled and
            // the account setup disabled.
            disableUserSetup();
            disableAccountSetup();

            // Link, unlink and login stay off until later code enables them.
            btnLink.Enabled = false;
            btnDislink.Enabled = false;
            btnLogin.Enabled = false;
            lbFuturesCode.Text = string.Empty;
            clearPriceDivView();

            lbOptionCode.Text = string.Empty;
            enableUserSetup();

            // disable auto-selection of existing value by get focus
            txId.GotFocus += (s, ev) => txId.Select(0, 0);
            // Clears the auto-selection of the whole text when the box gets focus, so typing does
            // not replace the stored id or password.
            txPw.GotFocus += (s, ev) => txPw.Select(0, 0);

            // Reads the saved strategy from SQLite on a worker thread so the UI stays responsive.
            coveredStrategyList = await Task.Run(() => { return DataCollation.InitalSQLite(); });
            // An empty list means no saved strategy, and the defaults set above stay in force.
            if (coveredStrategyList.Count != 0)
            {
                // Only one to seven legs are accepted; eight or more is logged as an error and
                // nothing is restored.
                if (coveredStrategyList.Count < 8)
                {
                    //防重複啟動
                    numTouchPrice.Value = 0;

                    // Marks that a saved strategy was restored.
                    isExistStrategy = true;

                    List<string> lstCall = new List<string>();
                    int side = 0;
                    // Rebuilds the UI from each leg's contract code. Example: "A.17000.B.C" splits
                    // into four parts, so "C" goes into lstCall, callLevel becomes 17000 and
                    // levelCode becomes "A".
                    for (int i = 0; i < coveredStrategyList.Count; i++)
                    {
                        string[] strDerivativeCodes = coveredStrategyList[i].ContractCode.Split('.');
                        // Four-part codes are option legs. The call or put letter is the fourth
                        // part and the strike level is the second, which Int32.Parse throws on if
                        // it is not numeric.
                        if (strDerivativeCodes.Length == 4)
                        {
                            lstCall.Add(strDerivativeCodes[3]);
                            if (strDerivativeCodes[3].Equals("C"))
                            {
                                callLevel = Int32.Parse(strDerivativeCodes[1]);
                            }
                            if (strDerivativeCodes[3].Equals("P"))
                            {
                                putLevel = Int32.Parse(strDerivativeCodes[1]);
                            }
                            if (strDerivativeCodes[3].Equals("C") || strDerivativeCodes[3].Equals("P"))
                            {
                                levelCode = strDerivativeCodes[0];
                            }
                        }
                        // Two-part codes supply the side; its sign later picks the zone.
                        if (strDerivativeCodes.Length == 2)
                        {
                            side = coveredStrategyList[i].Side;
                        }
                    }
                    // One leg: "C" gives type 0, "P" gives type 1, anything else gives -1, which
                    // clears the selection.
                    if (lstCall.Count == 1)
                    {
                        cbCoveredType.SelectedIndex = lstCall[0].Equals("C") ? 0 : lstCall[0].Equals("P") ? 1 : -1;
                    }
                    // Two legs give type 2, and the zone depends on the side: negative gives index
                    // 1, otherwise 0.
                    if (lstCall.Count == 2)
                    {
                        cbCoveredType.SelectedIndex = 2;
                        cbZoneLS.SelectedIndex = side < 0 ? 1 : 0;
                    }
                    lstCall.Clear();

                    // Whether the restored strategy keeps running follows the auto-execute box
                    // that was loaded from the ini file.
                    is_RunPrtLos = chkAutoExecute.Checked;
                }
                else Log("取得組合交易細項有誤");

            }
            // While is_RunPrtLos is true the button reads "暫停" (pause); otherwise it reads "重啟"
            // (restart).
            btnRunStop.Text = is_RunPrtLos == true ? "暫停" : "重啟";
            btnRunStop.Enabled = true;
            btnRunStop.ForeColor = Color.Red;

            // Computes the trading day and exit time, starts the clock loop once, and may call
            // link(). It runs after the strategy restore so a link starts with that state in
            // place.
            catchStrategyDate();

            initalGridView();

            Log("Start CoveredTrader");
            // Started last, when setup and the grids are ready.
            tmTimer.Start();
        }
        /// <summary>
        /// Shrinks the tall panels on screens shorter than 960 pixels, then records the base sizes
        /// for resizing. Example: on a 900-pixel screen s is -60, so each panel loses 33 pixels
        /// (-60 × 0.55). Taller screens give s = 0 and leave the panels unchanged.
        /// </summary>
        private void MainForm_Load()
        {
            float s = Math.Min(Screen.PrimaryScreen.Bounds.Height - 960, 0);
            this.plOption.Height = (int)(this.plOption.Height + s * 0.55);
            this.plOptionGrid.Height = (int)(this.plOptionGrid.Height + s * 0.55);
            this.tcViewer.Height = (int)(this.tcViewer.Height + s * 0.55);
            this.plCoveredRecord.Height = (int)(this.plCoveredRecord.Height + s * 0.55);
            this.plOrderReport.Height = (int)(this.plOrderReport.Height + s * 0.55);
            this.plHoldStatus.Height = (int)(this.plHoldStatus.Height + s * 0.55);

            // Captured after the shrink, so resizes are measured from the adjusted layout.
            X = this.Width;
            Y = this.Height;
            this.plOptionHeight = this.plOption.Height;
            this.plOptionGridHeight = this.plOptionGrid.Height;
            this.tcViewerWidth = this.tcViewer.Width;
            this.tcViewerHeight = this.tcViewer.Height;
            this.tpLogWidth = this.tpLog.Width;
            this.tpLogHeight = this.tpLog.Height;
            this.logBoxWidth = this.logBox.Width;
            this.plExecuteStatusWidth = this.plExecuteStatus.Width;
            this.plCoveredRecordWidth = this.plCoveredRecord.Width;
            this.plCoveredRecordHeight = this.plCoveredRecord.Height;
            this.tpReportWidth = this.tpLog.Width;
            this.tpReportHeight = this.tpLog.Height;
            this.plOrderReportWidth = this.plOrderReport.Width;
            this.plOrderReportHeight = this.plOrderReport.Height;
            this.tpHoldWidth = this.tpHold.Width;
            this.tpHoldHeight = this.tpHold.Height;
            this.plHoldStatusWidth = this.plHoldStatus.Width;
            this.plHoldStatusHeight = this.plHoldStatus.Height;
        }
        /// <summary>
        /// Adds the form's growth to each control's base size. A form smaller than its starting
        /// size fails the &gt;= 0 tests, so the panels keep their last sizes and never shrink below
        /// the base.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            scaleX = this.Width - X; //窗體寬度縮放比例
            scaleY = this.Height - Y;//窗體高度縮放比例

            if (scaleX >= 0)
            {
                this.tcViewer.Width = (int)(this.tcViewerWidth + scaleX);
                this.tpLog.Width = (int)(this.tpLogWidth + scaleX);
                this.logBox.Width = (int)(this.logBoxWidth + scaleX);
                this.plExecuteStatus.Width = (int)(this.plExecuteStatusWidth + scaleX);
                this.plCoveredRecord.Width = (int)(this.plCoveredRecordWidth + scaleX);
                this.tpReport.Width = (int)(this.tpReportWidth + scaleX);
                this.plOrderReport.Width = (int)(this.plOrderReportWidth + scaleX);
                this.tpHold.Width = (int)(this.tpHoldWidth + scaleX);
                this.plHoldStatus.Width = (int)(this.plHoldStatusWidth + scaleX);
                // Any real growth resets rwcount before resizeWidth runs; zero growth leaves it as
                // it is.
                if (scaleX > 0)
                    rwcount = 0;
                resizeWidth(false);
            }
            if (scaleY >= 0)
            {
                this.plOption.Height = (int)(this.plOptionHeight + scaleY);
                this.plOptionGrid.Height = (int)(this.plOptionGridHeight + scaleY);
                this.tcViewer.Height = (int)(this.tcViewerHeight + scaleY);
                this.tpLog.Height = (int)(this.tpLogHeight + scaleY);
                this.plCoveredRecord.Height = (int)(this.plCoveredRecordHeight + scaleY);
                this.tpReport.Height = (int)(this.tpReportHeight + scaleY);
                this.plOrderReport.Height = (int)(this.plOrderReportHeight + scaleY);
                this.tpHold.Height = (int)(this.tpHoldHeight + scaleY);
                this.plHoldStatus.Height = (int)(this.plHoldStatusHeight + scaleY);
                // The same reset for rhcount before resizeHeight.
                if (scaleY > 0)
                    rhcount = 0;
                resizeHeight(false);
            }
        }
        /// <summary>
        /// Close is not cancelled or delayed. It sets the exit flag, which also ends the
        /// catchCurrentTime loop, and starts disLink on a worker task without waiting for it.
        /// </summary>
        private void CoveredTrader_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                is_Exit = true;
                // Passes the exit state on to LANMEVIKProcess before disconnecting.
                LANMEVIKProcess.setExit(is_Exit);

                Task.Run(() => { 
                    disLink();
                });
            }
            catch (Exception ex) { Log($"CoveredTrader_Closing: {ex.Message}"); }
        }

        /// <summary>
        /// Writes one appSettings value to the exe's config file and reloads the section, so later
        /// reads through ConfigurationManager see the new value. If the key is missing, the indexer
        /// returns null, and the resulting exception is logged instead of adding the key.
        /// </summary>
        private void updateAppSettings(string key, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                configFile.AppSettings.Settings[key].Value = value;
                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex) { Log($"updateAppSettings: {ex.Message}"); }
        }
        /// <summary>
        /// Scrapes the TAIBOR fixing table into rateList and the "RateText" setting. The page comes
        /// back as a flat list of cells, six to a row: cell 0 is the tenor name, turned into days,
        /// and cell 2 is the rate.
        /// </summary>
        private async void crawlerRate()
        {
            var webTable = await CrawlerData.CrawlerRate();

            if (webTable.Count != 0)
            {
                //抓台幣利率
                var idxTable = new List<int>();
                for (int i = 0; i < webTable.Count; i++)
                {
                    // Finds every cell holding the "TAIBOR定盤" heading. The rows scanned run from
                    // the first match to six cells past the last one.
                    if (webTable[i].Contains("TAIBOR定盤")) idxTable.Add(i);
                }
                // With no heading found, rateList and the setting are left unchanged.
                if (idxTable.Count == 0) return;
                // Starts with two zeros, so the list reads day, rate, day, rate from the start.
                var trList = new List<double>();
                trList.Add(0);
                trList.Add(0);
                for (int j = idxTable[0]; j < idxTable[idxTable.Count - 1] + 6; j++)
                {
                    // Tenor names become day counts: 隔夜 (overnight) is 1, weeks are 7 or 14, and
                    // months are 30-day multiples up to 1年 (one year) at 360.
                    if ((j - idxTable[0]) % 6 == 0)
                    {
                        if (webTable[j].Contains("隔夜")) trList.Add(1);
                        if (webTable[j].Contains("1週")) trList.Add(7);
                        if (webTable[j].Contains("2週")) trList.Add(14);
                        if (webTable[j].Contains("1月")) trList.Add(30);
                        if (webTable[j].Contains("2月")) trList.Add(60);
                        if (webTable[j].Contains("3月")) trList.Add(90);
                        if (webTable[j].Contains("6月")) trList.Add(180);
                        if (webTable[j].Contains("9月")) trList.Add(270);
                        if (webTable[j].Contains("1年")) trList.Add(360);
                    }
                    // Unparsable rate text is stored as 0, so each row still adds exactly one
                    // rate.
                    if ((j - idxTable[0]) % 6 == 2)
                    {
                        double w = 0;
                        Double.TryParse(webTable[j], out w);
                        trList.Add(w);
                    }
                }
                // Accepted only with all nine tenors present: 2 leading zeros plus 9 × (days,
                // rate) = 20. Any other count keeps the old rates. The saved string looks like
                // "0,0,1,r,7,r,...".
                if (trList.Count == 20)
                {
                    rateList = new List<double>();
                    string strRate = string.Empty;
                    for (int k = 0; k < trList.Count; k++)
                    {
                        rateList.Add(trList[k]);
                        strRate += trList[k].ToString();
                        if (k != trList.Count - 1) strRate += ",";
                    }

                    updateAppSettings("RateText", strRate);
                    WriteLog(strRate);
                }
            }
            webTable.Clear();
        }
        /// <summary>
        /// Draws each combo box item centred both ways. Selected items use the system
        /// highlight-text brush, and only the brush and format made here are disposed.
        /// </summary>
        private void cb_DrawItem(object sender, DrawItemEventArgs e)
        {
            //判斷是否找對元件
            var cb = sender as System.Windows.Forms.ComboBox;
            if (cb != null)
            {
                // Paints the background even when there is no item to draw.
                e.DrawBackground();
                //index若不大於-1 表示清單是空的
                if (e.Index > -1)
                {
                    //設定 Format 的內容
                    var sf = new StringFormat();
                    //LineAlignment 代表 Y 軸位置
                    sf.LineAlignment = StringAlignment.Center;

                    //Alignment 代表 X 軸位置
                    sf.Alignment = StringAlignment.Center;
                    //取得需要繪製的物件
                    Brush foreBrush = new SolidBrush(cb.ForeColor);
                    Brush itemBrush = foreBrush;
                    //判斷控制項是否為選取狀態
                    if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                    {
                        //使用系統的 HighlightText 物件
                        itemBrush = System.Drawing.SystemBrushes.HighlightText;
                    }
                    //利用 ComboBox 的 Font, ForeColor 屬性繪圖
                    e.Graphics.DrawString(cb.Items[e.Index].ToString(), cb.Font, itemBrush, e.Bounds, sf);
                    foreBrush.Dispose();
                    sf.Dispose();
                }
            }
        }
        /// <summary>
        /// Works out the trading day (strategyDate), the next exit time (outDateTime) and
        /// initalHour, all shifted by one hour outside saving time. Only while the order system is
        /// up, it makes sure the clock thread runs and may call link().
        /// </summary>
        private void catchStrategyDate()
        {
            // The month and day come from DateTime.Now, but the clock comparisons below use
            // currentDateTime, which the clock loop keeps updating.
            DateTime currentDate = DateTime.Now;
            int year = Int32.Parse(currentDate.ToString("yyyy"));
            int month = Int32.Parse(currentDate.ToString("MM"));
            int day = Int32.Parse(currentDate.ToString("dd"));

            //確認夏令時
            int savetimeMgr = 0;
            // savetimeMgr is 0 during saving time and 1 otherwise. Saving time runs from April to
            // October, from the second Sunday of March onward, and in November until the first
            // Sunday.
            if (chkSavingTime)
            {
                if (month > 3 && month < 11)
                    savetimeMgr = 0;
                else if (month.Equals(3))
                {
                    int sundayCount = 0;
                    // Counts the Sundays from the 1st to today. A count of two or more means today
                    // is on or after the second Sunday of March.
                    for (int i = 1; i <= day; i++)
                    {
                        DateTime checkWeekDays = DateTime.Parse(year.ToString() + "-" + month.ToString() + "-" + i.ToString());
                        int weekDays = (int)checkWeekDays.DayOfWeek;
                        if (weekDays == 0) sundayCount += 1;
                    }
                    if (sundayCount > 1)
                        savetimeMgr = 0;
                    else
                        savetimeMgr = 1;
                }
                else if (month.Equals(11))
                {
                    int sundayCount = 0;
                    // Any Sunday so far in November means saving time has ended.
                    for (int i = 1; i <= day; i++)
                    {
                        DateTime checkWeekDays = DateTime.Parse(year.ToString() + "-" + month.ToString() + "-" + i.ToString());
                        int weekDays = (int)checkWeekDays.DayOfWeek;
                        if (weekDays == 0) sundayCount += 1;
                    }
                    if (sundayCount > 0)
                        savetimeMgr = 1;
                    else
                        savetimeMgr = 0;
                }
                else savetimeMgr = 1;
            }
            else savetimeMgr = 1;

            initalHour = 6 + savetimeMgr;

            // The exit clock is HHmmss as a number. With savetimeMgr 0 it is 50000 + 1500 = 51500
            // (05:15:00); with 1 it is 60000 + 0 = 60000 (06:00:00).
            int exitClock = (5 + savetimeMgr) * 10000 + (1 - savetimeMgr) * 1500;
            int strtime = Int32.Parse(currentDateTime.ToString("HHmmss"));
            // Before the exit clock the trading day is still yesterday's date.
            strategyDate = strtime >= exitClock ? currentDateTime.ToString("yyyyMMdd") : currentDateTime.AddDays(-1).ToString("yyyyMMdd");

            string outDate = strtime >= exitClock ? currentDateTime.AddDays(1).ToString("yyyyMMdd") : currentDateTime.ToString("yyyyMMdd");
            // The exit is set five minutes after exitClock, on the next day once today's exit has
            // passed. Example: 51500 gives hour 05, and 52000 gives minute 20, so 05:20; 60000
            // gives 06:05.
            outDateTime = new DateTime(Int32.Parse(outDate.Substring(0, 4)), Int32.Parse(outDate.Substring(4, 2)), Int32.Parse(outDate.Substring(6, 2)), Int32.Parse(exitClock.ToString().PadLeft(6, '0').Substring(0, 2)), Int32.Parse((exitClock + 500).ToString().PadLeft(6, '0').Substring(2, 2)), 0);

            // Order system start time: 05:50, or 06:50 outside saving time, on the trading day.
            DateTime orderSystemTime = new DateTime(Int32.Parse(strategyDate.Substring(0, 4)), Int32.Parse(strategyDate.Substring(4, 2)), Int32.Parse(strategyDate.Substring(6, 2)), 5 + savetimeMgr, 50, 0);
            var isOrderSystemUp = true;
            // Between the exit clock and the order system start, no link is made and the user is
            // told when to reconnect.
            if (strtime > exitClock && strtime < Int32.Parse(orderSystemTime.ToString("HHmmss")))
            {
                isOrderSystemUp = false;
                Log($"下單系統尚未啟動，請於 {orderSystemTime.ToString("HH:mm:ss")} 後再重新連線");
            }

            if (isOrderSystemUp)
            {
                // The clock loop calls this again at the daily exit and keeps running, so no
                // second loop is started while it runs.
                if (!is_RunCurrentTime)
                {
                    is_RunCurrentTime = true;
                    runCurrentTime = new Thread(new ThreadStart(catchCurrentTime));
                    runCurrentTime.IsBackground = true;
                    runCurrentTime.Start();
                }

                Log("啟動週週選");

                // Auto-links only when the auto-process box is checked.
                if (chkAutoProcess.Checked) link();
            }

        }
        /// <summary>
        /// Clock loop, checked once a second. It updates the time label, and once the time reaches
        /// outDateTime it runs the daily exit and recomputes the dates. This method is async void,
        /// so after the first await the loop continues on thread-pool threads, not on
        /// runCurrentTime.
        /// </summary>
        private async void catchCurrentTime()
        {
            while (true)
            {
                // is_Exit, set on close, is the only way out of the loop.
                if (is_Exit) break;

                currentDateTime = DateTime.Now;
                lbCurrentTime.Text = currentDateTime.ToString("HH:mm:ss");

                //判斷是否重取日期
                int exitClock = Int32.Parse(outDateTime.ToString("HHmmss"));
                int exitDays = Int32.Parse(outDateTime.ToString("yyyyMMdd"));
                string strDate = currentDateTime.ToString("yyyyMMdd");
                string strClock = currentDateTime.ToString("HHmmss");
                // Compares the date first and the clock only on the same day, so a run that passes
                // midnight before checking still triggers the exit.
                if (int.Parse(strDate) > exitDays || (int.Parse(strDate) == exitDays && int.Parse(strClock) >= exitClock))
                {
                    bool exited = false;
                    int setTimer = 6;
                    // In auto mode exitFutures is retried once if it returns false, then the
                    // session is unlinked and the pause before re-linking is 120 s instead of 6 s.
                    if (autoProcess)
                    {                        
                        if (!is_Exit)
                        {
                            exited = LANMEVIKProcess.exitFutures();

                            if (!exited)
                                exited = LANMEVIKProcess.exitFutures();
                        }

                        disLink();

                        setTimer = 120;
                    }
                    else
                    {
                        if (!is_Exit)
                        {
                            // In manual mode its result is not checked; the loop waits 10 s before
                            // unlinking and then sets CaptureCsv.COver5sec.
                            LANMEVIKProcess.exitFutures();
                            Thread.Sleep(10000);
                            disLink();
                        }

                        CaptureCsv.COver5sec = true;
                    }

                    // Recomputed before and after the pause, so outDateTime moves on, this block
                    // stops firing, and the second call can link again once the order system is
                    // up.
                    catchStrategyDate();
                    if (!is_Exit) await Task.Delay(setTimer * 1000);
                    catchStrategyDate();
                }

                await Task.Delay(1000);
            }
            is_RunCurrentTime = false;
            // Clears the flag so a later catchStrategyDate call can start a new loop.
            runCurrentTime.Abort();
        }
        /// <summary>
        /// Fills the login and option controls from the ini file. Values that are empty or missing
        /// leave the controls as they are, and any failure is logged so Load carries on.
        /// </summary>
        private void iniFiles_Read()
        {
            try
            {
                txId.Text = initSetup.IniReadValue("UserSetup", "edid");
                // The stored password is passed through Encryption.UserUnprotect, the counterpart
                // of UserProtect in iniFiles_Write.
                txPw.Text = Encryption.UserUnprotect(initSetup.IniReadValue("UserSetup", "edpw"));

                string exitTime = initSetup.IniReadValue("CheckSetup", "edexitTime");
                DateTime foreTime = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, 12, 0, 0);

                // The exit time is stored as HHmmss. A time before noon is put on the next day,
                // e.g. "053000" becomes tomorrow at 05:30. A value that is not six characters
                // falls back to 06:00 the next day.
                if (exitTime.Length == 6)
                {
                    DateTime iniTime = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day, int.Parse(exitTime.Substring(0, 2)), int.Parse(exitTime.Substring(2, 2)), int.Parse(exitTime.Substring(4, 2)));

                    initalExitTime = DateTime.Compare(iniTime, foreTime) < 0 ? iniTime.AddDays(1) : iniTime;
                    dtExitTime.Value = initalExitTime;
                }
                else
                {
                    DateTime iniTime = Convert.ToDateTime($"{currentDateTime.ToString("yyyy/MM/dd")} {"06:00:00"}");

                    initalExitTime = DateTime.Compare(iniTime, foreTime) < 0 ? iniTime.AddDays(1) : iniTime;
                    dtExitTime.Value = initalExitTime;
                }

                string readExeTest = initSetup.IniReadValue("CheckSetup", "edexecuteTest");
                // bool.ToString writes "True", so the comparison is done in upper case.
                if (!readExeTest.Equals(String.Empty)) chkExecuteTest.Checked = readExeTest.ToUpper().Equals("TRUE");
                string readAutoLogin = initSetup.IniReadValue("CheckSetup", "edautoLogin");
                if (!readAutoLogin.Equals(String.Empty)) chkAutoLogin.Checked = readAutoLogin.ToUpper().Equals("TRUE");
                string readAutoExecute = initSetup.IniReadValue("CheckSetup", "edautoExecute");
                if (!readAutoExecute.Equals(String.Empty)) chkAutoExecute.Checked = readAutoExecute.ToUpper().Equals("TRUE");

                var execZone = initSetup.IniReadValue("CheckSetup", "edoptZone");
                // Only "H" changes anything here: it selects rbOpt100 and sets setupExeLevel to
                // 100. "F", "Z" or a missing value leave both as they are.
                if (execZone.Equals("H"))
                {
                    rbOpt100.Checked = true;
                    setupExeLevel = 100;
                }

                string readDueOut = initSetup.IniReadValue("CheckSetup", "eddueOut");
                if (!readDueOut.Equals(String.Empty)) chkDueOut.Checked = readDueOut.ToUpper().Equals("TRUE");

            }
            catch (Exception ex)
            {
                Log($"iniFiles_Read: {ex.Message}");
            }
        }
        /// <summary>
        /// Saves the current setup to the ini file. Id, password and account are written only when
        /// not blank, so an empty box never erases a stored value.
        /// </summary>
        private void iniFiles_Write()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(txId.Text))
                    initSetup.IniWriteValue("UserSetup", "edid", txId.Text.Trim());

                if (!string.IsNullOrWhiteSpace(txPw.Text))
                    initSetup.IniWriteValue("UserSetup", "edpw", Encryption.UserProtect(txPw.Text.Trim()));

                if (!string.IsNullOrWhiteSpace(cbFuturesAccount.Text))
                    initSetup.IniWriteValue("UserSetup", "edfuturesAccount", cbFuturesAccount.Text.Trim());

                // Saved as HHmmss, the six-character form iniFiles_Read expects.
                initSetup.IniWriteValue("CheckSetup", "edexitTime", dtExitTime.Value.ToString("HHmmss"));

                initSetup.IniWriteValue("CheckSetup", "edexecuteTest", chkExecuteTest.Checked.ToString());
                initSetup.IniWriteValue("CheckSetup", "edautoLogin", chkAutoLogin.Checked.ToString());
                initSetup.IniWriteValue("CheckSetup", "edautoExecute", chkAutoExecute.Checked.ToString());

                // Writes "F" for 50, "H" for 100 and "Z" when neither option is checked.
                string execZone = rbOpt50.Checked ? "F" : rbOpt100.Checked ? "H" : "Z";
                initSetup.IniWriteValue("CheckSetup", "edoptZone", execZone);

                initSetup.IniWriteValue("CheckSetup", "eddueOut", chkDueOut.Checked.ToString());
            }
            catch (Exception ex) { Log($"iniFiles_Write: {ex.Message}"); }
        }
    }
}

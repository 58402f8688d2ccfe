/*
 * Builds the form's eight DataGridViews in code, draws row numbers on two of them, and routes
 * depth-grid updates onto the UI thread. initalGridView handles every grid the same way: take the
 * old control out of its panel, dispose it, create a fresh one docked to fill the panel, and build
 * columns from the matching name, header-text and width arrays. It then hooks that grid's handlers
 * and puts it back in the panel. The price, futures, covered and option grids are also pre-filled
 * with empty read-only rows so later code can write into cells by row and column index.
 * SetDepthGrid accepts calls from any thread and runs setDepthGrid on the thread that owns the
 * form.
 */
using MdcCSApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RemoteEncrypt;
using SuperSocket.ClientEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using WebSocket4Net;
using static System.Net.WebRequestMethods;
using Timer = System.Timers.Timer;

namespace CoveredTrader
{
    public partial class CoveredTrader : Form
    {
        /// <summary>
        /// Rebuilds every grid from scratch. Each old grid is removed from its panel and disposed
        /// before a new one is created and added, so calling this again replaces the grids rather
        /// than stacking them. Event handlers are attached only to the new instances.
        /// </summary>
        public void initalGridView()
        {
            #region PriceDiv
            //指定GridView之名稱
            plPriceDivGrid.Controls.Remove(pricedivGridView);
            // Disposing frees the old control's window handle. Its event subscriptions go with it,
            // because the field is then pointed at a new instance. The field must already hold a
            // control on the first call, since calling Dispose through a null field throws
            // NullReferenceException.
            pricedivGridView.Dispose();
            // Every setting below applies to this new instance, so nothing carries over from the
            // grid that was just disposed.
            pricedivGridView = new DataGridView();
            List<DataGridViewColumn> pricedivGridColumnList = new List<DataGridViewColumn>();
            // One column is created per entry in pricedivGridName. The text and width arrays are
            // read with the same index, so each must have at least as many entries as the name
            // array, or the loop that follows throws IndexOutOfRangeException.
            for (int i = 0; i < pricedivGridName.Length; i++)
            {
                DataGridViewTextBoxColumn pricedivGridColumn = new DataGridViewTextBoxColumn();
                pricedivGridColumnList.Add(pricedivGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < pricedivGridColumnList.Count; i++)
            {
                // The column Name is what the rest of the form can use to look up cells by name
                // instead of index. HeaderText is only what the user sees.
                pricedivGridColumnList[i].Name = pricedivGridName[i];
                pricedivGridColumnList[i].HeaderText = pricedivGridText[i]; //標頭欄位名稱
                pricedivGridColumnList[i].Width = pricedivGridWidth[i];  //欄位寬度
                pricedivGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                pricedivGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                // Only the third column (index 2) is right-aligned. Every other column is centred,
                // so a 3-column grid shows centre, centre, right.
                pricedivGridColumnList[i].DefaultCellStyle.Alignment = i == 2 ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
            }
            // AddRange adds the columns in list order, so column index i in the grid matches index
            // i in the name, text and width arrays.
            pricedivGridView.Columns.AddRange(pricedivGridColumnList.ToArray());
            pricedivGridView.Dock = DockStyle.Fill;
            // Header and row fonts are set separately. In this grid the rows use 10pt, which is
            // larger than the 9pt header.
            pricedivGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            pricedivGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            pricedivGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            pricedivGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 10f);
            // Together with AutoSizeRowsMode.None and AllowUserToResizeRows = false on the next
            // lines, every row stays exactly 25 pixels high.
            pricedivGridView.RowTemplate.Height = 25;
            // A selected cell is painted white instead of the system highlight colour. Against the
            // Ivory background set below, a selection shows only as a faint change rather than a
            // coloured bar.
            pricedivGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            pricedivGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            pricedivGridView.AllowUserToResizeRows = false;
            // Without this, the grid would add an extra blank new-row placeholder at the bottom.
            // That would make Rows.Count one higher than the number of rows this method adds.
            pricedivGridView.AllowUserToAddRows = false;
            pricedivGridView.RowHeadersVisible = false;
            // Visual styles must be off for custom header fonts and colours to take effect. With
            // them on, the system theme draws the headers and ignores those settings.
            pricedivGridView.EnableHeadersVisualStyles = false; //自定義Header Style，而正式告訴Windows 按照我的樣式來繪圖吧
            // With headers hidden, this grid shows only its single data row, so the HeaderText and
            // header styles set above are not visible.
            pricedivGridView.ColumnHeadersVisible = false;
            pricedivGridView.BorderStyle = BorderStyle.None;
            pricedivGridView.CellBorderStyle = DataGridViewCellBorderStyle.None;
            pricedivGridView.DefaultCellStyle.BackColor = Color.Ivory;
            // The grid is added back to the same panel its predecessor was removed from.
            // DockStyle.Fill makes it take the panel's whole client area.
            plPriceDivGrid.Controls.Add(pricedivGridView);

            // The columns now belong to the grid. Clearing the local list only drops the list's
            // references and does not remove any column from the grid.
            pricedivGridColumnList.Clear();

            // A freshly created grid has no rows, so this Clear has nothing to remove. The Add
            // that follows always produces row 0.
            pricedivGridView.Rows.Clear();
            // The single row is filled by fixed index, cells 0 to 2. pricedivGridName must
            // therefore have at least three entries, or Cells[2] throws.
            pricedivGridView.Rows.Add();
            pricedivGridView.Rows[0].Cells[0].Value = string.Empty;
            pricedivGridView.Rows[0].Cells[1].Value = string.Empty;
            pricedivGridView.Rows[0].Cells[2].Value = string.Empty;
            // Cells are made read-only one by one. The grid's own ReadOnly flag is left at its
            // default.
            for (int i = 0; i < 3; i++)
            {
                pricedivGridView.Rows[0].Cells[i].ReadOnly = true;
            }
            // This removes the highlight from whatever cell the grid marks as current when it
            // first appears.
            pricedivGridView.ClearSelection(); //清除反白
            #endregion

            #region FuturesGridView
            // The futures grid is rebuilt the same way as the price grid. Here all columns are
            // centred, and the row height comes from the shared rowheight field.
            plFuturesGrid.Controls.Remove(futuresGridView);
            futuresGridView.Dispose();
            futuresGridView = new DataGridView();
            List<DataGridViewColumn> futuresGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < futuresGridName.Length; i++)
            {
                DataGridViewTextBoxColumn futuresGridColumn = new DataGridViewTextBoxColumn();
                futuresGridColumnList.Add(futuresGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < futuresGridColumnList.Count; i++)
            {
                futuresGridColumnList[i].Name = futuresGridName[i];
                futuresGridColumnList[i].HeaderText = futuresGridText[i]; //標頭欄位名稱
                futuresGridColumnList[i].Width = futuresGridWidth[i];  //欄位寬度
                futuresGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                futuresGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                futuresGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
            }
            futuresGridView.Columns.AddRange(futuresGridColumnList.ToArray());
            futuresGridView.Dock = DockStyle.Fill;
            futuresGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            futuresGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            futuresGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            futuresGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            // rowheight is shared by every grid from here on. Changing it before this method runs
            // resizes all of them at once, except the price grid, which is fixed at 25 pixels.
            futuresGridView.RowTemplate.Height = rowheight;
            futuresGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            futuresGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            futuresGridView.AllowUserToResizeRows = false;
            futuresGridView.AllowUserToAddRows = false;
            futuresGridView.RowHeadersVisible = false;
            futuresGridView.EnableHeadersVisualStyles = false; //自定義Header Style，而正式告訴Windows 按照我的樣式來繪圖吧
            // The click handler is attached here, on the new instance only. The disposed grid's
            // handler subscriptions are not carried over.
            futuresGridView.CellClick += new DataGridViewCellEventHandler(futuresGridView_CellClick);
            plFuturesGrid.Controls.Add(futuresGridView);

            futuresGridColumnList.Clear();

            futuresGridView.Rows.Clear();
            // The futures grid always gets exactly five rows with four empty read-only cells each.
            // futuresGridName must have at least four entries, or Cells[3] throws.
            for (var j = 0; j < 5; j++)
            {
                futuresGridView.Rows.Add();
                futuresGridView.Rows[j].Cells[0].Value = string.Empty;
                futuresGridView.Rows[j].Cells[1].Value = string.Empty;
                futuresGridView.Rows[j].Cells[2].Value = string.Empty;
                futuresGridView.Rows[j].Cells[3].Value = string.Empty;
                for (int i = 0; i < 4; i++)
                {
                    futuresGridView.Rows[j].Cells[i].ReadOnly = true;
                }
                
            }
            futuresGridView.ClearSelection(); //清除反白 
            #endregion

            #region CoveredGridView
            // The covered grid repeats the futures pattern: centred columns, rowheight-high rows
            // and a CellClick handler.
            plCoveredGrid.Controls.Remove(coveredGridView);
            coveredGridView.Dispose();
            coveredGridView = new DataGridView();
            List<DataGridViewColumn> coveredGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < coveredGridName.Length; i++)
            {
                DataGridViewTextBoxColumn coveredGridColumn = new DataGridViewTextBoxColumn();
                coveredGridColumnList.Add(coveredGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < coveredGridColumnList.Count; i++)
            {
                coveredGridColumnList[i].Name = coveredGridName[i];
                coveredGridColumnList[i].HeaderText = coveredGridText[i]; //標頭欄位名稱
                coveredGridColumnList[i].Width = coveredGridWidth[i];  //欄位寬度
                coveredGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                coveredGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                coveredGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
            }
            coveredGridView.Columns.AddRange(coveredGridColumnList.ToArray());
            coveredGridView.Dock = DockStyle.Fill;
            coveredGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            coveredGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            coveredGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            coveredGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            coveredGridView.RowTemplate.Height = rowheight;
            coveredGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            coveredGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            coveredGridView.AllowUserToResizeRows = false;
            coveredGridView.AllowUserToAddRows = false;
            coveredGridView.RowHeadersVisible = false;
            coveredGridView.EnableHeadersVisualStyles = false; //自定義Header Style，而正式告訴Windows 按照我的樣式來繪圖吧
            coveredGridView.CellClick += new DataGridViewCellEventHandler(coveredGridView_CellClick);
            plCoveredGrid.Controls.Add(coveredGridView);

            coveredGridColumnList.Clear();

            coveredGridView.Rows.Clear();
            // The covered grid is pre-filled with seven rows of four empty read-only cells. Later
            // code can write to rows 0 to 6 without adding rows first.
            for (var j = 0; j < 7; j++)
            {
                coveredGridView.Rows.Add();
                coveredGridView.Rows[j].Cells[0].Value = string.Empty;
                coveredGridView.Rows[j].Cells[1].Value = string.Empty;
                coveredGridView.Rows[j].Cells[2].Value = string.Empty;
                coveredGridView.Rows[j].Cells[3].Value = string.Empty;
                for (int i = 0; i < 4; i++)
                {
                    coveredGridView.Rows[j].Cells[i].ReadOnly = true;
                }
            }
            coveredGridView.ClearSelection(); //清除反白 
            #endregion

            #region OptionGridView
            //指定GridView之名稱
            plOptionGrid.Controls.Remove(optionGridView);
            // The option grid sets its display properties before creating columns, unlike the
            // three grids above. The settings are the same kind and do not depend on the order.
            optionGridView.Dispose();
            optionGridView = new DataGridView();
            optionGridView.Dock = DockStyle.Fill;
            optionGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            optionGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            optionGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            optionGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            optionGridView.RowTemplate.Height = rowheight;
            optionGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            optionGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            optionGridView.AllowUserToResizeRows = false;
            optionGridView.AllowUserToAddRows = false;
            optionGridView.RowHeadersVisible = false;
            optionGridView.EnableHeadersVisualStyles = false; //自定義Header Style，而正式告訴Windows 按照我的樣式來繪圖吧
            List<DataGridViewColumn> optionGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < optionGridName.Length; i++)
            {
                DataGridViewTextBoxColumn optionGridColumn = new DataGridViewTextBoxColumn();
                optionGridColumnList.Add(optionGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < optionGridColumnList.Count; i++)
            {
                optionGridColumnList[i].Name = optionGridName[i];
                optionGridColumnList[i].HeaderText = optionGridText[i]; //標頭欄位名稱
                optionGridColumnList[i].Width = optionGridWidth[i];  //欄位寬度
                optionGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                optionGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                optionGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
                optionGridColumnList[i].DefaultCellStyle.ForeColor = Color.Black;  //文字顏色
                // Background colour is chosen by column index, and the same chain is reused for
                // the header on the next line. Columns 0 to 3 are LavenderBlush, 4 is White, 5 is
                // Ivory, 6 is White, and 7 onward are MintCream. The checks run in order (==5,
                // then >6, then <4), and 4 and 6 fall through to White.
                optionGridColumnList[i].DefaultCellStyle.BackColor = i == 5 ? Color.Ivory : i > 6 ? Color.MintCream: i < 4 ? Color.LavenderBlush: Color.White;//欄位顏色(參考LorreVel配色)
                optionGridColumnList[i].HeaderCell.Style.BackColor = i == 5 ? Color.Ivory : i > 6 ? Color.MintCream : i < 4 ? Color.LavenderBlush : Color.White;//標頭欄位顏色(參考LorreVel配色)
            }
            optionGridView.Columns.AddRange(optionGridColumnList.ToArray());
            // A ColumnHeaderMouseClick handler is hooked even though every column is NotSortable.
            // Header clicks therefore reach only this custom handler and never trigger the grid's
            // built-in sorting.
            optionGridView.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(optionGridView_ColumnHeaderMouseClick);
            optionGridView.CellClick += new DataGridViewCellEventHandler(optionGridView_CellClick);
            plOptionGrid.Controls.Add(optionGridView);

            optionGridColumnList.Clear();

            optionGridView.Rows.Clear();
            // halfRow is setupGridRow divided by two using integer division, so an odd count
            // rounds down. For example, 11 rows give halfRow 5, and 10 rows also give 5.
            halfRow = setupGridRow / 2;
            // The number of option rows comes from setupGridRow rather than a constant. Every cell
            // in every row, across all optionGridName columns, starts empty and read-only.
            for (int r = 0; r < setupGridRow; r++)
            {
                optionGridView.Rows.Add();
                for (int i = 0; i < optionGridName.Length; i++)
                {
                    optionGridView.Rows[r].Cells[i].ReadOnly = true;
                    optionGridView.Rows[r].Cells[i].Value = string.Empty;
                }

            }
            optionGridView.ClearSelection(); //清除反白 
            #endregion

            #region StatusGridView
            // The status grid is rebuilt without seeded rows. Its rows are added elsewhere as data
            // arrives.
            plExecuteStatus.Controls.Remove(statusGridView);
            statusGridView.Dispose();
            statusGridView = new DataGridView();
            statusGridView.Dock = DockStyle.Fill;
            statusGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            statusGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            statusGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            statusGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            statusGridView.RowTemplate.Height = rowheight;
            statusGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            // With AllCells, each row grows to fit its content, so rowheight acts only as the
            // starting template height. Row resizing by the user is left enabled here.
            statusGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            statusGridView.AllowUserToAddRows = false;
            statusGridView.RowHeadersVisible = false;
            // EnableHeadersVisualStyles is left at its default in this grid. The system theme
            // therefore draws the headers, and only the alignment set below is guaranteed to
            // apply.
            List<DataGridViewColumn> statusGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < statusGridName.Length; i++)
            {
                DataGridViewTextBoxColumn statusGridColumn = new DataGridViewTextBoxColumn();
                statusGridColumnList.Add(statusGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < statusGridColumnList.Count; i++)
            {
                statusGridColumnList[i].Name = statusGridName[i];
                statusGridColumnList[i].HeaderText = statusGridText[i]; //標頭欄位名稱
                statusGridColumnList[i].Width = statusGridWidth[i];  //欄位寬度
                statusGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                statusGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                statusGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
                statusGridColumnList[i].DefaultCellStyle.ForeColor = Color.Black;  //文字顏色
                statusGridColumnList[i].DefaultCellStyle.BackColor = Color.White;
            }
            statusGridView.Columns.AddRange(statusGridColumnList.ToArray());
            // Clicks in the status grid go to statusGridView_CellClick. This is the only grid in
            // this group, apart from the order and hold grids, that reacts to cell clicks without
            // having seeded rows.
            statusGridView.CellClick += new DataGridViewCellEventHandler(statusGridView_CellClick);  //執行動作
            plExecuteStatus.Controls.Add(statusGridView);

            optionGridColumnList.Clear();
            #endregion

            #region RecordGridView
            // The record grid is rebuilt like the status grid but gets no event handlers at all,
            // so it only displays rows.
            plCoveredRecord.Controls.Remove(recordGridView);
            recordGridView.Dispose();
            recordGridView = new DataGridView();
            recordGridView.Dock = DockStyle.Fill;
            recordGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            recordGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            recordGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            recordGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            recordGridView.RowTemplate.Height = rowheight;
            recordGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            // Rows auto-size to their content, as in the status grid, so long cell text makes a
            // row taller instead of being clipped.
            recordGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            recordGridView.AllowUserToAddRows = false;
            recordGridView.RowHeadersVisible = false;
            List<DataGridViewColumn> recordGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < recordGridName.Length; i++)
            {
                DataGridViewTextBoxColumn recordGridColumn = new DataGridViewTextBoxColumn();
                recordGridColumnList.Add(recordGridColumn);
            }
            //定義GridView欄位屬性
            for (int i = 0; i < recordGridColumnList.Count; i++)
            {
                recordGridColumnList[i].Name = recordGridName[i];
                recordGridColumnList[i].HeaderText = recordGridText[i]; //標頭欄位名稱
                recordGridColumnList[i].Width = recordGridWidth[i];  //欄位寬度
                recordGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                recordGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                recordGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
                recordGridColumnList[i].DefaultCellStyle.ForeColor = Color.Black;  //文字顏色
                recordGridColumnList[i].DefaultCellStyle.BackColor = Color.White;  //欄位顏色(參考LorreVel配色)
            }
            recordGridView.Columns.AddRange(recordGridColumnList.ToArray());
            plCoveredRecord.Controls.Add(recordGridView);

            recordGridColumnList.Clear();
            #endregion

            #region OrderReportGridView
            // The order-report grid shows row headers, which the RowPostPaint handler hooked below
            // fills with row numbers.
            plOrderReport.Controls.Remove(orderReportGridView);
            orderReportGridView.Dispose();
            orderReportGridView = new DataGridView();
            orderReportGridView.Dock = DockStyle.Fill;
            orderReportGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            orderReportGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            orderReportGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            orderReportGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            orderReportGridView.RowTemplate.Height = rowheight;
            orderReportGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            orderReportGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            orderReportGridView.AllowUserToAddRows = false;
            // Row headers are turned on so there is a header strip for
            // orderReportGridView_RowPostPaint to draw into.
            orderReportGridView.RowHeadersVisible = true;
            List<DataGridViewColumn> orderReportGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < orderReportGridName.Length; i++)
            {
                // Only the first column is a button column. Its index must stay 0 for code that
                // checks which column was clicked to tell the button apart from the text columns.
                if (i == 0)
                {
                    DataGridViewButtonColumn orderReportGridColumn = new DataGridViewButtonColumn();
                    orderReportGridColumnList.Add(orderReportGridColumn);
                }
                else
                {
                    DataGridViewTextBoxColumn orderReportGridColumn = new DataGridViewTextBoxColumn();
                    orderReportGridColumnList.Add(orderReportGridColumn);
                }
            }
            //定義GridView欄位屬性
            for (int i = 0; i < orderReportGridColumnList.Count; i++)
            {
                orderReportGridColumnList[i].Name = orderReportGridName[i];
                orderReportGridColumnList[i].HeaderText = orderReportGridText[i]; //標頭欄位名稱
                orderReportGridColumnList[i].Width = orderReportGridWidth[i];  //欄位寬度
                orderReportGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                orderReportGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                orderReportGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
                orderReportGridColumnList[i].DefaultCellStyle.ForeColor = Color.Black;  //文字顏色
                orderReportGridColumnList[i].DefaultCellStyle.BackColor = Color.White;  //欄位顏色(參考LorreVel配色)
            }
            orderReportGridView.Columns.AddRange(orderReportGridColumnList.ToArray());
            orderReportGridView.CellClick += new DataGridViewCellEventHandler(orderReportGridView_CellClick);  //執行動作
            // RowPostPaint fires after each row is drawn, so the number is painted over the empty
            // row header every time the row repaints.
            orderReportGridView.RowPostPaint += new DataGridViewRowPostPaintEventHandler(orderReportGridView_RowPostPaint);
            // Clicking a row header normally selects the whole row. This handler clears that
            // selection straight away.
            orderReportGridView.RowHeaderMouseClick += new DataGridViewCellMouseEventHandler(orderReportGridView_RowHeaderMouseClick);
            plOrderReport.Controls.Add(orderReportGridView);

            orderReportGridColumnList.Clear();
            #endregion

            #region HoldStatusGridView
            // The hold-status grid mirrors the order-report grid: a button column at index 0, row
            // headers, painted row numbers and a selection reset on header clicks.
            plHoldStatus.Controls.Remove(holdStatusGridView);
            holdStatusGridView.Dispose();
            holdStatusGridView = new DataGridView();
            holdStatusGridView.Dock = DockStyle.Fill;
            holdStatusGridView.ColumnHeadersDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            holdStatusGridView.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
            holdStatusGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            holdStatusGridView.RowsDefaultCellStyle.Font = new Font("微軟正黑體", 9f);
            holdStatusGridView.RowTemplate.Height = rowheight;
            holdStatusGridView.DefaultCellStyle.SelectionBackColor = Color.White; //選擇cell後的顏色
            holdStatusGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            holdStatusGridView.AllowUserToAddRows = false;
            holdStatusGridView.RowHeadersVisible = true;
            List<DataGridViewColumn> holdStatusGridColumnList = new List<DataGridViewColumn>();
            for (int i = 0; i < holdStatusGridName.Length; i++)
            {
                // As in the order-report grid, index 0 is the button column and all other indexes
                // are text columns.
                if (i == 0)
                {
                    DataGridViewButtonColumn holdStatusGridColumn = new DataGridViewButtonColumn();
                    holdStatusGridColumnList.Add(holdStatusGridColumn);
                }
                else
                {
                    DataGridViewTextBoxColumn holdStatusGridColumn = new DataGridViewTextBoxColumn();
                    holdStatusGridColumnList.Add(holdStatusGridColumn);
                }
            }
            //定義GridView欄位屬性
            for (int i = 0; i < holdStatusGridColumnList.Count; i++)
            {
                holdStatusGridColumnList[i].Name = holdStatusGridName[i];
                holdStatusGridColumnList[i].HeaderText = holdStatusGridText[i]; //標頭欄位名稱
                holdStatusGridColumnList[i].Width = holdStatusGridWidth[i];  //欄位寬度
                holdStatusGridColumnList[i].SortMode = DataGridViewColumnSortMode.NotSortable;  //欄位排序模式(不可排序)
                holdStatusGridColumnList[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;  //標頭欄位文字置中
                holdStatusGridColumnList[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; //欄位文字置中
                holdStatusGridColumnList[i].DefaultCellStyle.ForeColor = Color.Black;  //文字顏色
                holdStatusGridColumnList[i].DefaultCellStyle.BackColor = Color.White;  //欄位顏色(參考LorreVel配色)
            }
            holdStatusGridView.Columns.AddRange(holdStatusGridColumnList.ToArray());
            // The click handler name here has no "View" suffix, unlike this grid's other two
            // handlers, so it has to be matched exactly when it is renamed or searched for.
            holdStatusGridView.CellClick += new DataGridViewCellEventHandler(holdStatusGrid_CellClick);  //執行動作
            holdStatusGridView.RowPostPaint += new DataGridViewRowPostPaintEventHandler(holdStatusGridView_RowPostPaint);
            holdStatusGridView.RowHeaderMouseClick += new DataGridViewCellMouseEventHandler(holdStatusGridView_RowHeaderMouseClick);
            plHoldStatus.Controls.Add(holdStatusGridView);

            holdStatusGridColumnList.Clear();
            #endregion
        }

        /// <summary>
        /// Draws a 1-based row number centred in the row header of the order-report grid.
        /// </summary>
        private void orderReportGridView_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // RowIndex is zero-based, so the first row shows "1", and row index 9 shows "10".
            var rowNumber = (e.RowIndex + 1).ToString();
            // The rectangle covers only the row-header strip: it starts at the row's left edge, is
            // RowHeadersWidth wide, and is as tall as the row. The number is therefore drawn
            // inside the header and never over the cells.
            var rectangle = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, orderReportGridView.RowHeadersWidth, e.RowBounds.Height);
            // The StringFormat and Font are created and disposed on every paint. The font is 10pt
            // regular in the form's own font family, independent of the grid's 9pt row font.
            using (var stringFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var font = new Font(this.Font.FontFamily, 10f, FontStyle.Regular))
                e.Graphics.DrawString(rowNumber, font, SystemBrushes.ControlText, rectangle, stringFormat);
        }

        /// <summary>
        /// Runs on a row-header click and removes the row highlight the click just made, leaving
        /// the grid with nothing selected.
        /// </summary>
        private void orderReportGridView_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            orderReportGridView.ClearSelection(); //清除反白 
        }

        /// <summary>
        /// Same numbering as the order-report handler, but sized from holdStatusGridView's
        /// RowHeadersWidth. Row index 0 is drawn as "1".
        /// </summary>
        private void holdStatusGridView_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            var rowNumber = (e.RowIndex + 1).ToString();
            var rectangle = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, holdStatusGridView.RowHeadersWidth, e.RowBounds.Height);
            using (var stringFormat = new StringFormat{Alignment = StringAlignment.Center,LineAlignment = StringAlignment.Center})
            using (var font = new Font(this.Font.FontFamily, 10f, FontStyle.Regular))
                e.Graphics.DrawString(rowNumber, font, SystemBrushes.ControlText, rectangle, stringFormat);
        }

        /// <summary>
        /// Clears the whole-row selection made by clicking a hold-status row header.
        /// </summary>
        private void holdStatusGridView_RowHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            holdStatusGridView.ClearSelection(); //清除反白 
        }

        /// <summary>
        /// Entry point for refreshing the depth grid from any thread. It always ends in
        /// setDepthGrid(cp) running on the thread that created the form.
        /// </summary>
        public void SetDepthGrid(double cp)
        {
            // InvokeRequired is true when the caller is not on the form's UI thread. Touching the
            // controls directly from such a thread raises a cross-thread exception when the
            // debugger is attached and is not supported by Windows Forms otherwise.
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the calling thread waits until setDepthGrid has
                // finished on the UI thread. The DoSetDepthGrid delegate must match setDepthGrid's
                // single double parameter for cp to be passed through.
                this.Invoke(new DoSetDepthGrid(setDepthGrid), new object[] { cp });
            }
            else
                setDepthGrid(cp);
        }
    }
}

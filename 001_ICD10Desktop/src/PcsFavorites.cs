/*
 * A Windows Forms surface for browsing saved groups of PCS procedure codes, each group belonging
 * to a department. These groups can be searched, edited, deleted, copied to the clipboard or
 * forwarded to the DRG cart. RefreshData rebuilds the department list and calls Search, which
 * rebinds the group grid from PcsFavoritesStore.List. ShowSet then fills the right-hand grid with
 * each code of the selected group and its PcsStore description. Store change notifications reload
 * the view while it is visible, and the loading flag keeps refreshes from overlapping.
 * FavoritesWorkspace places this view in a tab beside a PersonalView.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;

internal class PcsFavoritesView : UserControl
{
    /// <summary>
    /// The loading flag is true only while RefreshData runs, so nested refreshes triggered during
    /// it return immediately.
    /// </summary>
    TextBox query; ComboBox department; DataGridView groups, items; TextBox memo; Label status; bool loading;
    /// <summary>
    /// The open callback receives a PCS code to look up; it may be null, in which case the lookup
    /// button does nothing.
    /// </summary>
    Action<string> open;
    public PcsFavoritesView(Action<string> opener)
    {
        open = opener; Dock = DockStyle.Fill; Padding = new Padding(12); BackColor = UiTheme.Background; Font = UiTheme.Body();
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        department = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList }; top.Controls.Add(department);
        query = new TextBox { Width = 260, AccessibleName = "搜尋術式名稱或 PCS 代碼" }; top.Controls.Add(query);
        Button search = UiTheme.Button("搜尋", true), clear = UiTheme.Button("清除", false), add = UiTheme.Button("新增術式", false), edit = UiTheme.Button("編輯", false), delete = UiTheme.Button("刪除", false);
        top.Controls.AddRange(new Control[] { search, clear, add, edit, delete }); root.Controls.Add(top, 0, 0);
        SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1000, 460), SplitterDistance = 420, SplitterWidth = 8, Panel1MinSize = 260, Panel2MinSize = 300 };
        groups = PcsFavoriteUi.Grid(); split.Panel1.Controls.Add(groups);
        items = PcsFavoriteUi.Grid(); items.Columns.Add("code", "PCS 代碼"); items.Columns.Add("description", "原始中英文說明"); items.Columns[0].FillWeight = 25; items.Columns[1].FillWeight = 100;
        memo = new TextBox { Dock = DockStyle.Bottom, Height = 56, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        split.Panel2.Controls.Add(items); split.Panel2.Controls.Add(memo); root.Controls.Add(split, 0, 1);
        TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        Button copy = UiTheme.Button("複製整組 PCS", false), toDrg = UiTheme.Button("整組加入 DRG", true), lookup = UiTheme.Button("查詢所選 PCS", false); actions.Controls.AddRange(new Control[] { copy, toDrg, lookup }); bottom.Controls.Add(actions, 0, 0); status = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = UiTheme.Muted, Margin = new Padding(0, 8, 0, 0) }; bottom.Controls.Add(status, 0, 1); root.Controls.Add(bottom, 0, 2); Controls.Add(root);
        // Index 0 is safe after RefreshData because that method always inserts the all-departments
        // entry first.
        search.Click += (s, e) => Search(); clear.Click += (s, e) => { query.Clear(); department.SelectedIndex = 0; Search(); };
        query.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Search(); } }; department.SelectionChangeCommitted += (s, e) => Search();
        // The editor gets null here, whereas EditSelected passes the stored record read by id.
        add.Click += (s, e) => { using (PcsFavoriteEditor dialog = new PcsFavoriteEditor(null, "")) dialog.ShowDialog(this); };
        edit.Click += (s, e) => EditSelected(); groups.CellDoubleClick += (s, e) => EditSelected(); groups.SelectionChanged += (s, e) => ShowSet(); groups.CurrentCellChanged += (s, e) => ShowSet();
        // Nothing is deleted unless a group is selected and the user confirms with OK; a store
        // failure appears in the status line instead of escaping the click handler.
        delete.Click += (s, e) => { DataRow row = Selected(); if (row != null && MessageBox.Show(this, "刪除術式「" + row["title"] + "」及其常用 PCS 清單？修訂歷史會保留。", "刪除常用術式", MessageBoxButtons.OKCancel) == DialogResult.OK) { try { PcsFavoritesStore.Delete(row); } catch (Exception ex) { status.Text = ex.Message; } } };
        // Codes are joined one per line, so a set of three codes becomes three clipboard lines.
        copy.Click += (s, e) => { DataRow row = Selected(); if (row != null) { try { Clipboard.SetText(string.Join(Environment.NewLine, PcsFavoritesStore.Codes(Convert.ToInt64(row["id"])))); status.Text = "已複製「" + row["title"] + "」的整組 PCS。"; } catch (Exception ex) { status.Text = ex.Message; } } };
        // This async lambda catches everything, including validation errors thrown by
        // AddSelectedToDrg before any code is sent.
        toDrg.Click += async (s, e) => { try { int count = await AddSelectedToDrg(); status.Text = "已將 " + count + " 筆 PCS 加入 DRG 購物車，重複代碼不再加入；尚未執行試算。"; } catch (Exception ex) { status.Text = ex.Message; } };
        lookup.Click += (s, e) => { if (items.CurrentRow != null && open != null) open(AppData.S(items.CurrentRow.Cells[0].Value)); }; items.CellDoubleClick += (s, e) => lookup.PerformClick();
        // RefreshData runs on first load and each time the view becomes visible again after its
        // window handle exists.
        Load += (s, e) => RefreshData(); VisibleChanged += (s, e) => { if (Visible && IsHandleCreated) RefreshData(); };
        // The handler is attached to a static event and removed on Disposed, so the store stops
        // calling a disposed view.
        PcsFavoritesStore.Changed += OnChanged;
        Disposed += (s, e) => PcsFavoritesStore.Changed -= OnChanged;
    }
    /// <summary>
    /// Hidden views skip the reload here and catch up through the VisibleChanged handler.
    /// </summary>
    void OnChanged() { if (!IsDisposed && Visible) RefreshData(); }
    public void RefreshData()
    {
        if (loading) return; loading = true;
        try
        {
            // The selected id is captured as a string before Search rebinds the grid, which
            // replaces every row object.
            DataRow current = Selected(); string currentId = current == null ? "" : AppData.S(current["id"]);
            string oldDepartment = department.Text; department.Items.Clear(); department.Items.Add("全部科別"); department.Items.AddRange(PersonalStore.Departments());
            // IndexOf returns -1 when the previous department no longer exists, and Math.Max turns
            // that into 0, meaning all departments.
            department.SelectedIndex = Math.Max(0, department.Items.IndexOf(oldDepartment)); Search();
            // Re-select the edited set after refresh instead of jumping to row zero.
            if (currentId != "") foreach (DataGridViewRow row in groups.Rows) if (AppData.S(((DataRowView)row.DataBoundItem).Row["id"]) == currentId) { groups.CurrentCell = row.Cells["title"]; break; }
            // ShowSet runs again because reselecting the row may have changed the current group
            // after Search already filled the panel.
            ShowSet();
        }
        catch (Exception ex) { status.Text = "讀取常用術式失敗：" + ex.Message; }
        finally { loading = false; }
    }
    /// <summary>
    /// Returns null when there is no current row or the row is not bound to a DataRowView.
    /// </summary>
    DataRow Selected() { return groups.CurrentRow == null || !(groups.CurrentRow.DataBoundItem is DataRowView) ? null : ((DataRowView)groups.CurrentRow.DataBoundItem).Row; }
    void Search()
    {
        try
        {
            // SelectedIndex 0 (all departments) or -1 (nothing chosen) both send an empty
            // department filter.
            DataTable data = PcsFavoritesStore.List(department.SelectedIndex <= 0 ? "" : department.Text, query.Text);
            groups.DataSource = data;
            foreach (DataGridViewColumn column in groups.Columns)
            {
                // Only the department, title and count columns stay visible; every other column
                // returned by the store is hidden.
                column.Visible = new[] { "department", "title", "pcs_count" }.Contains(column.Name);
                // Any name other than department or title gets the count header, which only shows
                // on pcs_count because other columns are hidden.
                column.HeaderText = column.Name == "department" ? "科別／分類" : (column.Name == "title" ? "項目／術式" : "PCS 筆數");
                if (column.Name == "title") column.FillWeight = 170; if (column.Name == "pcs_count") { column.FillWeight = 45; column.MinimumWidth = 80; }
            }
            ShowSet();
            status.Text = data.Rows.Count == 0 ? "尚無符合的術式。可從 PCS 查詢加入，或按「新增術式」。" : "查到 " + data.Rows.Count + " 個術式；每個項目可包含一筆或多筆 PCS。";
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    void ShowSet()
    {
        // Both panels are cleared first, so with no selection they stay empty rather than showing
        // the previous group.
        if (Disposing) return; items.Rows.Clear(); memo.Clear(); DataRow row = Selected(); if (row == null) return;
        foreach (string code in PcsFavoritesStore.Codes(Convert.ToInt64(row["id"])))
        {
            // Codes missing from PcsStore still appear, paired with a warning to check the
            // database version.
            DataRow pcs = PcsStore.Read(code); items.Rows.Add(code, pcs == null ? "目前 PCS 資料庫未收錄，請核對版本。" : AppData.S(pcs["longdes"]));
        }
        memo.Text = AppData.S(row["memo"]);
    }
    void EditSelected() { DataRow row = Selected(); if (row != null) using (PcsFavoriteEditor dialog = new PcsFavoriteEditor(PcsFavoritesStore.Read(Convert.ToInt64(row["id"])), "")) dialog.ShowDialog(this); }
    public async System.Threading.Tasks.Task<int> AddSelectedToDrg()
    {
        // Every code is validated before any is sent, so one invalid code stops the whole set.
        // Sends are then awaited one at a time, and the set's full code count is returned.
        DataRow row = Selected(); if (row == null) throw new Exception("請先選擇常用術式。"); string[] codes = PcsFavoritesStore.Codes(Convert.ToInt64(row["id"])); foreach (string code in codes) DrgBridge.Validate("PCS", code); foreach (string code in codes) await DrgBridge.Send("PCS", code, "auto"); return codes.Length;
    }
}

// One native work surface for both personal CM categories and PCS favorites.
internal class FavoritesWorkspace : UserControl
{
    public FavoritesWorkspace()
    {
        Dock = DockStyle.Fill;
        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        TabPage diagnosis = new TabPage("CM 常用代碼"); diagnosis.Controls.Add(new PersonalView(false));
        // The main form is looked up at click time, and the lookup is skipped if the hosting form
        // is not a MainForm.
        TabPage procedure = new TabPage("PCS 常用術式"); procedure.Controls.Add(new PcsFavoritesView(code => { MainForm main = FindForm() as MainForm; if (main != null) main.OpenPcsCode(code); }));
        tabs.TabPages.Add(diagnosis); tabs.TabPages.Add(procedure); Controls.Add(tabs);
    }
}

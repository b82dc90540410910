/*
 * Shows a personal list of either notes or favourite codes in a grid, filtered by department and
 * query text through PersonalStore.List. Which kind it shows is fixed once in the constructor.
 * Selecting a row fills the right pane: a plain-text summary for favourites, or HTML built off the
 * UI thread for notes. Adding and editing open modal editors that are handed RefreshData, so the
 * list reloads after a save. FavoriteEditor resolves a typed code through PersonalStore.MatchCode
 * and saves only a code it has marked verified, offering complete child codes from ICD10_desc when
 * the match is incomplete.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class PersonalView : UserControl
{
    /// <summary>
    /// The mode flag picks the store name ("notes" or "favorites"), the visible columns, the
    /// right-hand pane and the field that copy and delete use.
    /// </summary>
    readonly bool notes;
    readonly ComboBox department = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox query = new TextBox { Width = 240 };
    readonly TextBox summary = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    readonly DataGridView grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 36 };
    /// <summary>
    /// Created only in notes mode and null for favourites, so it is touched only on notes branches.
    /// </summary>
    readonly HtmlHost noteReader;
    /// <summary>
    /// Generation counter: each ReadNote call increments it, letting a slower, older read see it
    /// was superseded and drop its result.
    /// </summary>
    int noteSelection;
    public PersonalView(bool isNotes)
    {
        // The edition check runs before any control is built.
        if (isNotes) ProductEdition.Require("notes");
        notes = isNotes;
        Dock = DockStyle.Fill; Padding = new Padding(12);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78, WrapContents = true };
        var search = new Button { Text = "查詢", AutoSize = true };
        var clear = new Button { Text = "清除查詢", AutoSize = true };
        var add = new Button { Text = notes ? "新增筆記" : "新增常用代碼", AutoSize = true };
        var edit = new Button { Text = "編輯", AutoSize = true };
        var delete = new Button { Text = "刪除", AutoSize = true };
        var cloud = new Button { Text = "雲端備份／還原…", AutoSize = true };
        bar.Controls.AddRange(new Control[] { department, query, search, clear, add, edit, delete });
        // The cloud button is added only when ProductEdition.Coding is false, though its click
        // handler is wired either way.
        if (!ProductEdition.Coding) bar.Controls.Add(cloud);
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new System.Drawing.Size(1000, 520), SplitterDistance = 540 };
        split.Panel1.Controls.Add(grid);
        if (notes)
        {
            noteReader = new HtmlHost();
            split.Panel2.Controls.Add(noteReader);
        }
        else split.Panel2.Controls.Add(summary);
        var copy = new Button { Dock = DockStyle.Bottom, Height = 32, Text = notes ? "複製文字" : "複製代碼" };
        split.Panel2.Controls.Add(copy);
        status.Text = notes ? "右側為唯讀 HTML，可直接查看表格、圖片與格式；修改請按「編輯」。" : "依科別管理常用完整代碼。";
        Controls.Add(split); Controls.Add(status); Controls.Add(bar);
        // The grid stays empty until Load fires RefreshData, which fills the department list and
        // then runs Search.
        Load += (s, e) => RefreshData(); search.Click += (s, e) => Search();
        query.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } };
        // Index 0 is the all-departments entry that RefreshData always inserts first.
        clear.Click += (s, e) => { query.Clear(); department.SelectedIndex = 0; Search(); };
        department.SelectionChangeCommitted += (s, e) => Search(); add.Click += (s, e) => Edit(null);
        edit.Click += (s, e) => { var row = Selected(); if (row != null) Edit(row); };
        // Double-click edits only favourites, since the notes pane is read-only HTML.
        grid.CellDoubleClick += (s, e) => { if (!notes) { var row = Selected(); if (row != null) Edit(row); } };
        // The confirmation names the title for notes and the code for favourites; a failed delete
        // shows a message and leaves the list unreloaded.
        delete.Click += (s, e) => { var row = Selected(); if (row == null) return; if (MessageBox.Show(this, "刪除「" + AppData.S(row[notes ? "title" : "code"]) + "」？\r\n將保留修訂歷史。", "確認刪除", MessageBoxButtons.OKCancel) != DialogResult.OK) return; try { PersonalStore.Delete(notes ? "notes" : "favorites", row); RefreshData(); } catch (Exception ex) { MessageBox.Show(ex.Message); } };
        // In notes mode the work is delegated to ReadNote, which handles overlapping selections
        // itself.
        grid.SelectionChanged += async (s, e) =>
        {
            if (notes) await ReadNote();
            else
            {
                var row = Selected();
                if (row == null) summary.Clear(); else
                {
                    // Any exception from Describe is shown in the summary pane instead of the
                    // description and memo.
                    try { summary.Text = MainForm.Describe(AppData.S(row["code"]), true) + "\r\n備註：" + AppData.S(row["memo"]); }
                    catch (Exception ex) { summary.Text = ex.Message; }
                }
            }
        };
        copy.Click += (s, e) => { var row = Selected(); if (row != null) Clipboard.SetText(AppData.S(row[notes ? "body" : "code"])); };
        cloud.Click += (s, e) => BackupDialog.Open(this);
    }
    async Task ReadNote()
    {
        // The generation is captured before any await; if row A (gen 1) is still loading when row
        // B is selected (gen 2), A's continuation sees 1 != 2 and returns without overwriting B.
        int generation = ++noteSelection;
        var row = Selected();
        try
        {
            string html;
            if (row == null) html = "<p>請選擇筆記。</p>";
            else
            {
                long id = Convert.ToInt64(row["id"]);
                // Reading and composing the HTML runs on a thread-pool thread; only the id is
                // captured, not the grid row.
                html = await Task.Run(() =>
                {
                    DataRow note = PersonalStore.Read("notes", id);
                    string value = AppData.S(note["html"]);
                    // Falls back to the plain body via JournalStore.Plain when the html field is
                    // blank or whitespace.
                    if (string.IsNullOrWhiteSpace(value)) value = JournalStore.Plain(AppData.S(note["body"]));
                    // Title and department are HTML-encoded, while the note HTML itself passes
                    // through DisplayImages with an empty dictionary.
                    return "<h1>" + System.Web.HttpUtility.HtmlEncode(AppData.S(note["title"])) + "</h1><p>科別：" + System.Web.HttpUtility.HtmlEncode(AppData.S(note["department"])) + "</p>" + PersonalStore.DisplayImages(value, new System.Collections.Generic.Dictionary<string, byte[]>());
                });
            }
            // Checked after each await, because either await can let a newer selection or disposal
            // happen in between.
            if (IsDisposed || generation != noteSelection) return;
            await noteReader.LoadDocument(new { html, compare = true, dark = AppData.Dark });
            if (IsDisposed || generation != noteSelection) return;
            status.Text = "唯讀 HTML 筆記；表格、圖片與格式直接顯示，修改請按「編輯」。";
        }
        catch (Exception ex)
        {
            // Errors from a superseded read are dropped silently.
            if (IsDisposed || generation != noteSelection) return;
            status.Text = "筆記讀取失敗：" + ex.Message;
            noteReader.LoadDocument(new { html = "<p>" + System.Web.HttpUtility.HtmlEncode(status.Text) + "</p>", compare = true, dark = AppData.Dark });
        }
    }
    /// <summary>
    /// Returns null when there is no current row or the row is not bound to a DataRowView.
    /// </summary>
    DataRow Selected() { return grid.CurrentRow == null || !(grid.CurrentRow.DataBoundItem is DataRowView) ? null : ((DataRowView)grid.CurrentRow.DataBoundItem).Row; }
    public void RefreshData()
    {
        // Keeps the current department across the reload; if it no longer exists, IndexOf gives -1
        // and Math.Max turns that into 0 (all departments).
        string previous = AppData.S(department.SelectedItem);
        department.Items.Clear();
        department.Items.Add("全部科別");
        department.Items.AddRange(PersonalStore.Departments());
        department.SelectedIndex = Math.Max(0, department.Items.IndexOf(previous));
        Search();
    }
    void Search()
    {
        try
        {
            // A selected index of 0 or -1 means no department filter, passed as an empty string.
            grid.DataSource = PersonalStore.List(notes ? "notes" : "favorites", department.SelectedIndex <= 0 ? "" : department.Text, query.Text);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Only department plus title/updated_at (notes) or code/memo (favourites) stay
                // visible; the header fallback therefore only labels the code column among visible
                // ones.
                column.Visible = Array.Exists(new[] { "department", notes ? "title" : "code", notes ? "updated_at" : "memo" }, name => name == column.Name);
                column.HeaderText = column.Name == "department" ? "科別" : column.Name == "title" ? "標題" : column.Name == "updated_at" ? "更新時間" : column.Name == "memo" ? "備註" : "代碼";
            }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    void Edit(DataRow row)
    {
        // A null row means a new item; the editor calls RefreshData after saving and is disposed
        // when the dialog closes.
        if (notes) { using (var editor = new HtmlEditorForm(row, "", "", RefreshData)) editor.ShowDialog(this); }
        else { using (var editor = new FavoriteEditor(row, RefreshData)) editor.ShowDialog(this); }
    }
}

internal class FavoriteEditor : Form
{
    /// <summary>
    /// Left as an editable DropDown so a new department can be typed, unlike children, which only
    /// allows picking.
    /// </summary>
    readonly ComboBox department = new ComboBox { Dock = DockStyle.Fill };
    readonly ComboBox children = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 650 };
    readonly TextBox code = new TextBox { Dock = DockStyle.Fill };
    readonly TextBox memo = new TextBox { Dock = DockStyle.Fill, Multiline = true };
    readonly Label name = new Label { Dock = DockStyle.Fill, AutoSize = true };
    /// <summary>
    /// checking is set while code.Text is written programmatically, so TextChanged keeps verified
    /// and Match does not re-enter; verified holds the confirmed complete code, empty meaning none
    /// yet.
    /// </summary>
    bool checking; string verified = "";
    public FavoriteEditor(DataRow original, Action saved)
    {
        Text = "常用代碼"; Size = new System.Drawing.Size(700, 480); MinimumSize = new System.Drawing.Size(600, 420); StartPosition = FormStartPosition.CenterParent; Font = new System.Drawing.Font("Microsoft JhengHei UI", 10);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 2, RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        department.Items.AddRange(PersonalStore.Departments()); department.Text = original == null ? "" : AppData.S(original["department"]);
        code.Text = original == null ? "" : AppData.S(original["code"]); memo.Text = original == null ? "" : AppData.S(original["memo"]);
        var match = new Button { Text = "比對", Dock = DockStyle.Fill }; var save = new Button { Text = "儲存", Dock = DockStyle.Fill }; var cancel = new Button { Text = "取消", Dock = DockStyle.Fill, DialogResult = DialogResult.Cancel };
        layout.Controls.Add(new Label { Text = "科別" }, 0, 0); layout.Controls.Add(department, 1, 0);
        layout.Controls.Add(match, 0, 1); layout.Controls.Add(code, 1, 1); layout.Controls.Add(name, 1, 2);
        layout.Controls.Add(new Label { Text = "完整子碼" }, 0, 3); layout.Controls.Add(children, 1, 3);
        layout.Controls.Add(new Label { Text = "備註" }, 0, 4); layout.Controls.Add(memo, 1, 4); layout.Controls.Add(cancel, 0, 6); layout.Controls.Add(save, 1, 6);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        Controls.Add(layout);
        // Matching runs on the button, on leaving the code box and on Enter.
        match.Click += (s, e) => Match(); code.Leave += (s, e) => Match();
        // Any manual edit invalidates the verification.
        code.TextChanged += (s, e) => { if (!checking) verified = ""; };
        code.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Match(); } };
        // Picking a child writes its code under the checking guard, then marks that code verified
        // and shows its description.
        children.SelectedIndexChanged += (s, e) => { var c = children.SelectedItem as CodeChoice; if (c != null) { checking = true; code.Text = c.Code; checking = false; verified = c.Code; name.Text = c.Description; } };
        // Save re-matches when verified differs from the normalized text and refuses if still
        // unverified; saved() runs before Close so the list reloads.
        save.Click += (s, e) => { try { if (verified != PersonalStore.NormalizeCode(code.Text)) Match(); if (verified == "") throw new Exception("請先比對並選擇完整代碼。"); PersonalStore.SaveFavorite(original, department.Text, verified, memo.Text); saved(); DialogResult = DialogResult.OK; Close(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "未儲存"); } };
        // An existing favourite is re-matched on open, so verified and the name label reflect the
        // stored code.
        if (original != null) Match();
    }
    void Match()
    {
        // Guards against nested calls, e.g. the Leave event firing during a match.
        if (checking) return; checking = true;
        try
        {
            // verified and children are cleared first, so a failing MatchCode leaves nothing
            // verified; the box then takes the matched code text.
            verified = ""; children.Items.Clear(); var row = PersonalStore.MatchCode(code.Text); code.Text = AppData.S(row["code"]); name.Text = AppData.S(row["engdesc"]) + (AppData.S(row["chtdesc"]) != "" ? "\r\n" + row["chtdesc"] : "");
            // A true Flag marks a complete code; otherwise rows with Flag=1 whose code starts with
            // the matched code (for "E11" the pattern is "E11%") are offered as children.
            if (row["Flag"] != DBNull.Value && Convert.ToBoolean(row["Flag"])) verified = code.Text;
            else { foreach (DataRow child in Program.Query("SELECT code,engdesc,chtdesc FROM ICD10_desc WHERE Flag=1 AND code LIKE ? ORDER BY code", code.Text + "%").Rows) children.Items.Add(new CodeChoice { Code = AppData.S(child["code"]), Description = AppData.S(child["engdesc"]) + " " + AppData.S(child["chtdesc"]) }); name.Text = "不完整代碼，請選完整子碼。\r\n" + name.Text; }
        }
        catch (Exception ex) { name.Text = ex.Message; }
        finally { checking = false; }
    }
}

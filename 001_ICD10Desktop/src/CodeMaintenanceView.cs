/*
 * Builds a panel that loads one ICD10_desc row by code, shows its known columns as fields on four
 * tabs, and saves edits through CodeMaintenanceStore. Loading and clearing first ask before
 * unsaved edits are dropped. A saved row is redisplayed and becomes the baseline for the next
 * save, and the callback passed in runs after each successful save.
 */
using System; using System.Collections.Generic; using System.Data; using System.Drawing; using System.Linq; using System.Windows.Forms;
internal class CodeMaintenanceView : UserControl {
    /// <summary>
    /// setting is true while ShowRecord builds controls, so their change events don't mark the form
    /// dirty; loaded is the row both the fields and the store's staleness check start from.
    /// </summary>
    TextBox lookup; Label status; TabControl tabs; Button save; DataRow loaded; CheckBox flag; readonly Dictionary<string, TextBox> inputs = new Dictionary<string, TextBox>(); bool dirty, setting; Action changed;
    public CodeMaintenanceView(Action onChanged) {
        ProductEdition.Require("maintenance"); changed = onChanged; Dock = DockStyle.Fill; Padding = new Padding(14);
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 78 };
        lookup = new TextBox { Width = 210 }; Button load = new Button { Text = "載入代碼", AutoSize = true }; Button clear = new Button { Text = "清除", AutoSize = true }; save = new Button { Text = "儲存修改", AutoSize = true, Enabled = false };
        top.Controls.AddRange(new Control[] { new Label { Text = "既有代碼", AutoSize = true, Margin = new Padding(0, 7, 8, 0) }, lookup, load, save, clear }); top.SetFlowBreak(clear, true);
        top.Controls.Add(new Label { Text = "編輯後按儲存才會寫入。更改代碼時會同步完全相符的代碼欄位；文字說明中的引用保留原文。", AutoSize = true, Margin=new Padding(0,8,0,0), ForeColor=Color.DimGray });
        tabs = new TabControl { Dock = DockStyle.Fill }; status = new Label { Dock = DockStyle.Bottom, Height = 30, Text = "輸入既有代碼（例如 E11.9）以載入所有欄位。", ForeColor=Color.DimGray };
        Controls.Add(tabs); Controls.Add(status); Controls.Add(top); load.Click += (s, e) => LoadCode(); lookup.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadCode(); } };
        // Clearing drops the loaded row, so SaveCode does nothing until another code is loaded.
        clear.Click += (s, e) => { if (!Discard()) return; loaded = null; inputs.Clear(); tabs.TabPages.Clear(); lookup.Clear(); dirty = false; save.Enabled = false; status.Text = "已清除。"; }; save.Click += (s, e) => SaveCode();
    }
    /// <summary>
    /// Returns true when nothing is unsaved or the user agrees to discard it.
    /// </summary>
    bool Discard() { return !dirty || MessageBox.Show("放棄尚未儲存的修改？", "代碼資料維護", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    /// <summary>
    /// Input is trimmed and uppercased, so 'e11.9 ' loads E11.9; a failed read is shown and leaves
    /// the current record in place.
    /// </summary>
    void LoadCode() { if (!Discard()) return; try { ShowRecord(CodeMaintenanceStore.Read(lookup.Text.Trim().ToUpperInvariant())); } catch (Exception ex) { MessageBox.Show(ex.Message, "載入代碼失敗"); } }
    void ShowRecord(DataRow row) {
        setting = true; try {
        loaded = row; inputs.Clear(); tabs.TabPages.Clear(); lookup.Text = Convert.ToString(row["code"]);
        AddPage("基本資料", new[] { "code", "Flag", "engdesc", "chtdesc", "CC_MCC", "NewID" });
        AddPage("包含與排除", new[] { "Includes", "Excludes1", "Excludes2" });
        AddPage("補充註記 1–10", Enumerable.Range(1, 10).Select(i => "other" + i));
        AddPage("補充註記 11–20", Enumerable.Range(11, 10).Select(i => "other" + i));
        dirty = false; save.Enabled = true; status.Text = "已載入 " + row["code"] + "，共 " + row.Table.Columns.Count + " 個欄位。";
        } finally { setting = false; }
    }
    void AddPage(string title, IEnumerable<string> fields) {
        TabPage page = new TabPage(title) { AutoScroll = true }; TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); int i = 0;
        foreach (string name in fields) {
            // Names absent from the loaded table are skipped, so i counts only rows actually
            // added.
            if (!loaded.Table.Columns.Contains(name)) continue;
            // All fields except these four short ones get a 115-pixel multiline box.
            bool multiline = name != "code" && name != "Flag" && name != "CC_MCC" && name != "NewID"; table.RowStyles.Add(new RowStyle(SizeType.Absolute, multiline ? 115 : 42));
            table.Controls.Add(new Label { Text = MainForm.Caption(name) + " (" + name + ")", AutoSize = true, Margin = new Padding(0,7,8,0) }, 0, i);
            // Flag is three-state: a null value shows as indeterminate and SaveCode writes it back
            // as null.
            if (name == "Flag") { flag = new CheckBox { Text = "完整代碼（未勾選為不完整）", ThreeState = true, AutoSize = true, CheckState = loaded[name] == DBNull.Value ? CheckState.Indeterminate : Convert.ToBoolean(loaded[name]) ? CheckState.Checked : CheckState.Unchecked }; flag.CheckStateChanged += (s, e) => { if (!setting) dirty = true; }; table.Controls.Add(flag, 1, i); }
            else { TextBox input = new TextBox { Dock = DockStyle.Fill, Multiline = multiline, AcceptsReturn = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Text = Convert.ToString(loaded[name]), MaxLength = 0, Margin = new Padding(3,3,3,8) }; input.TextChanged += (s, e) => { if (!setting) dirty = true; }; inputs.Add(name, input); table.Controls.Add(input, 1, i); }
            i++;
        }
        page.Controls.Add(table); tabs.TabPages.Add(page);
    }
    void SaveCode() {
        if (loaded == null) return;
        try {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (DataColumn c in loaded.Table.Columns) {
                string name = c.ColumnName;
                if (name == "Flag") { values[name] = flag.CheckState == CheckState.Indeterminate ? (object)DBNull.Value : flag.Checked; continue; }
                string text = inputs[name].Text;
                // Unchanged text keeps the loaded object, so nulls and non-string types round-trip
                // unchanged; edited non-short fields store empty text as null.
                if (text == Convert.ToString(loaded[name])) { values[name] = loaded[name]; continue; }
                // Short columns take a blank as null or an Int16 value; '40000' throws and nothing
                // is saved.
                if (c.DataType == typeof(short)) {
                    if (String.IsNullOrWhiteSpace(text)) values[name] = DBNull.Value;
                    else { short number; if (!Int16.TryParse(text, out number)) throw new Exception("NewID 請填入 -32768 至 32767 的整數，或留空。"); values[name] = number; }
                }
                else values[name] = text.Length == 0 ? (object)DBNull.Value : text;
            }
            // The button is disabled during the store call to stop a repeated click; ShowRecord
            // then makes the saved row the new loaded row and clears dirty.
            save.Enabled = false; DataRow updated = CodeMaintenanceStore.Save(loaded, values); ShowRecord(updated); changed(); status.Text = "已儲存 " + updated["code"] + "；已保存修訂歷史與每日「代碼備份」。重新查詢即可讀取新內容。";
        } catch (Exception ex) { MessageBox.Show(ex.Message, "無法儲存代碼", MessageBoxButtons.OK, MessageBoxIcon.Warning); } finally { save.Enabled = loaded != null; }
    }
    /// <summary>
    /// The inputs plus the Flag checkbox must cover all columns, so a column listed on no tab makes
    /// this throw.
    /// </summary>
    public void Preview() { ShowRecord(CodeMaintenanceStore.Read("E11.9")); if (inputs.Count + 1 != loaded.Table.Columns.Count) throw new Exception("Some code fields not editable"); }
}

/*
 * Dialog for creating or editing a named set of PCS codes grouped under a department, or for
 * adding codes to an existing set. The constructor builds the layout, fills the destination list
 * from PcsFavoritesStore.List, and calls LoadSet. LoadSet resets the fields and the code list from
 * a stored row, or clears them for a new set. Codes entered in the input box go through
 * PcsFavoritesStore.CheckCodes in AddInputCore, and Render then redraws the grid. The list in
 * `selected` holds the real state, and the grid is rebuilt from it after every change. Save passes
 * `original` and the newline-joined codes to PcsFavoritesStore.Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal class PcsFavoriteEditor : Form
{
    /// <summary>
    /// The row being edited, or null for a new set. LoadSet replaces it when the destination
    /// changes, so Save targets whichever set is currently chosen.
    /// </summary>
    DataRow original;
    readonly string initialCode;
    ComboBox destination, department;
    TextBox title, input, memo;
    DataGridView codes;
    Label status;
    /// <summary>
    /// Codes in order without duplicates. Grid row indexes match list indexes one to one, and
    /// ChangeCode relies on that.
    /// </summary>
    List<string> selected = new List<string>();

    public PcsFavoriteEditor(DataRow existing, string seed)
    {
        original = existing;
        // A null seed becomes empty, which makes LoadSet skip merging seed codes.
        initialCode = seed ?? "";
        Text = existing == null ? "加入 PCS 常用術式" : "編輯 PCS 常用術式";
        Font = UiTheme.Body();
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        Size = new Size(900, 680);
        MinimumSize = new Size(780, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Background;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var style in new RowStyle[] { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) }) layout.RowStyles.Add(style);

        var header = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 3; i++) header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        destination = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(8, 0, 0, 8) };
        destination.Items.Add(new PcsFavoriteChoice { Id = 0, Text = "建立新的項目／術式" });
        // Each stored set becomes a choice carrying its id. The entry at index 0 has Id 0, which
        // the SelectedIndexChanged handler treats as no row.
        foreach (DataRow row in PcsFavoritesStore.List("", "").Rows) destination.Items.Add(new PcsFavoriteChoice { Id = Convert.ToInt64(row["id"]), Text = AppData.S(row["department"]) + " ／ " + AppData.S(row["title"]) + "（" + row["pcs_count"] + " 筆 PCS）" });
        destination.SelectedIndex = 0;
        // The loop starts at 1 to skip the Id 0 entry. Once a match is found, the next line locks
        // the choice while editing.
        if (existing != null) for (int i = 1; i < destination.Items.Count; i++) if (((PcsFavoriteChoice)destination.Items[i]).Id == Convert.ToInt64(existing["id"])) destination.SelectedIndex = i;
        destination.Enabled = existing == null;
        header.Controls.Add(UiTheme.Label("加入位置"), 0, 0); header.Controls.Add(destination, 1, 0);
        department = new ComboBox { Dock = DockStyle.Top, Margin = new Padding(8, 0, 0, 8), Text = "未分類" };
        department.Items.AddRange(PersonalStore.Departments());
        title = new TextBox { Dock = DockStyle.Top, Margin = new Padding(8, 0, 0, 10), MaxLength = 0 };
        header.Controls.Add(UiTheme.Label("科別／分類"), 0, 1); header.Controls.Add(department, 1, 1);
        header.Controls.Add(UiTheme.Label("項目／術式名稱", true), 0, 2); header.Controls.Add(title, 1, 2);
        layout.Controls.Add(header, 0, 0);

        codes = PcsFavoriteUi.Grid(); codes.Columns.Add("code", "PCS 代碼"); codes.Columns.Add("description", "原始中英文說明"); codes.Columns[0].FillWeight = 25; codes.Columns[1].FillWeight = 100; codes.RowTemplate.Height = 32;
        layout.Controls.Add(codes, 0, 1);
        var entry = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 10, 0, 0) };
        entry.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); entry.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        input = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 52, MaxLength = 0, Margin = new Padding(0, 6, 10, 0), AccessibleName = "輸入一筆或多筆完整 PCS 代碼" };
        // Enter without Shift adds the codes, and SuppressKeyPress keeps the newline out of the
        // box. Shift+Enter still inserts a line break, so several codes can be typed or pasted.
        var add = UiTheme.Button("加入代碼", false); add.Click += (s, e) => AddInput(); input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; AddInput(); } };
        entry.Controls.Add(input, 0, 0); entry.Controls.Add(add, 1, 0); layout.Controls.Add(entry, 0, 2);

        var order = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4 };
        for (int i = 0; i < 4; i++) order.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 6) };
        // Copying the value into `act` on each pass gives every handler its own value: 0 removes,
        // -1 moves up, 1 moves down.
        foreach (var action in new[] { Tuple.Create("移除所選", 0), Tuple.Create("上移", -1), Tuple.Create("下移", 1) }) { int act = action.Item2; var btn = UiTheme.Button(action.Item1, false); btn.Click += (s, e) => ChangeCode(act); buttons.Controls.Add(btn); }
        order.Controls.Add(buttons, 0, 0);
        order.Controls.Add(UiTheme.Label("可貼上多筆七碼 PCS；Enter 加入，Shift+Enter 換行，重複代碼只保留一次。"), 0, 1);
        memo = new TextBox { Dock = DockStyle.Top, Multiline = true, Height = 50, ScrollBars = ScrollBars.Vertical, MaxLength = 0 };
        order.Controls.Add(UiTheme.Label("備註"), 0, 2); order.Controls.Add(memo, 0, 3);
        layout.Controls.Add(order, 0, 3);

        var footer = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 10, 0, 0) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        status = new Label { AutoSize = true, Dock = DockStyle.Fill, ForeColor = UiTheme.Muted, Margin = new Padding(0, 7, 0, 0) };
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var save = UiTheme.Button("儲存術式", true); save.Name = "SavePcsFavorite"; var cancel = UiTheme.Button("取消", false); cancel.DialogResult = DialogResult.Cancel;
        actions.Controls.Add(save); actions.Controls.Add(cancel); footer.Controls.Add(status, 0, 0); footer.Controls.Add(actions, 1, 0); layout.Controls.Add(footer, 0, 4);
        Controls.Add(layout); CancelButton = cancel;
        // On first display the form is only ever shrunk to fit the screen's working area, never
        // enlarged.
        Shown += (s, e) => { var work = Screen.FromControl(this).WorkingArea; if (Width > work.Width || Height > work.Height) Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height)); };
        // This handler is attached after the constructor has set SelectedIndex, so those
        // assignments do not trigger LoadSet; the call after it does the first load instead.
        // Choosing another set reloads it from the store and discards unsaved edits.
        destination.SelectedIndexChanged += (s, e) => { var item = destination.SelectedItem as PcsFavoriteChoice; LoadSet(item == null || item.Id == 0 ? null : PcsFavoritesStore.Read(item.Id)); };
        // Text left in the input box is checked and merged before saving, so typed codes that were
        // never added are not lost. If checking or saving throws, the dialog stays open and shows
        // the message.
        save.Click += (s, e) => { try { if (!string.IsNullOrWhiteSpace(input.Text)) { AddInputCore(); input.Clear(); } PcsFavoritesStore.Save(original, department.Text, title.Text, string.Join("\n", selected), memo.Text); DialogResult = DialogResult.OK; Close(); } catch (Exception exception) { status.Text = "未儲存：" + exception.Message; status.ForeColor = Color.Firebrick; } };
        LoadSet(existing);
    }

    void LoadSet(DataRow row)
    {
        original = row;
        // ToList gives a separate list that the editing methods can change freely.
        selected = row == null ? new List<string>() : PcsFavoritesStore.Codes(Convert.ToInt64(row["id"])).ToList();
        department.Text = row == null ? "未分類" : AppData.S(row["department"]);
        title.Text = row == null ? "" : AppData.S(row["title"]); memo.Text = row == null ? "" : AppData.S(row["memo"]);
        // Seed codes are appended after the stored ones, skipping duplicates. This runs on every
        // reload, so the seed follows whichever set is chosen.
        if (initialCode != "") foreach (var code in PcsFavoritesStore.CheckCodes(initialCode)) if (!selected.Contains(code)) selected.Add(code);
        Render(-1);
    }

    void Render(int selection)
    {
        codes.Rows.Clear();
        foreach (var code in selected)
        {
            var entry = PcsStore.Read(code);
            // Codes not found in PcsStore are kept, with a warning shown in place of the
            // description.
            codes.Rows.Add(code, entry == null ? "目前 PCS 資料庫未收錄；儲存前請核對版本。" : AppData.S(entry["longdes"]));
        }
        // A selection of -1, or any index past the last row, leaves the current cell unset.
        if (selection >= 0 && selection < codes.Rows.Count) codes.CurrentCell = codes.Rows[selection].Cells[0];
        status.Text = "此項目包含 " + selected.Count + " 筆 PCS；按「儲存術式」後才會保存。"; status.ForeColor = UiTheme.Muted;
    }

    void AddInputCore()
    {
        foreach (var code in PcsFavoritesStore.CheckCodes(input.Text)) if (!selected.Contains(code)) selected.Add(code);
        // Selects the last row so the newest code is current; an empty list passes -1, which
        // selects nothing.
        Render(selected.Count - 1);
    }

    void AddInput()
    {
        // If checking fails, the input text is kept so the user can correct it.
        try { AddInputCore(); input.Clear(); input.Focus(); }
        catch (Exception exception) { status.Text = exception.Message; status.ForeColor = Color.Firebrick; }
    }

    void ChangeCode(int action)
    {
        if (codes.CurrentRow == null) return;
        int index = codes.CurrentRow.Index;
        // The selection stays at the same index, or moves to the new last row. For example,
        // removing index 2 of three codes selects index 1. Removing the only code passes -1.
        if (action == 0) { selected.RemoveAt(index); Render(Math.Min(index, selected.Count - 1)); return; }
        int target = index + action;
        // Moving the top row up or the bottom row down does nothing.
        if (target < 0 || target >= selected.Count) return;
        var code = selected[index]; selected.RemoveAt(index); selected.Insert(target, code); Render(target);
    }
}

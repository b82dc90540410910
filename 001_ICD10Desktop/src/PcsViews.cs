/*
 * Three WinForms controls for browsing PCS codes. PcsView has seven cascading dropdowns, one per
 * code position. Each dropdown is filled from PcsStore.Options using the prefix built from the
 * dropdowns before it. A keyword search is combined with that prefix and paged 100 rows at a time.
 * Choosing a grid row, or filling all seven positions, sets selectedCode, which enables the copy
 * and favorite buttons. PcsIndexView loads the indexpcs table once, builds a filtered tree, and
 * passes a chosen code to a callback. PcsWorkspace puts the views in tabs and sends codes picked
 * in the favorites tab to the classic view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// PCS views: narrowing search by seven-character prefix, direct keyword search,
// and a hierarchical lexical index view.
internal class PcsView : UserControl
{
    /// <summary>
    /// Only the first character of each item's text counts, because Prefix keeps just text[0] of
    /// every selected item.
    /// </summary>
    private readonly ComboBox[] choices = new ComboBox[7];
    private readonly TextBox query;
    private readonly TextBox detail;
    private readonly DataGridView grid;
    private readonly Label picked, status;
    private readonly Button copy, prev, next;
    /// <summary>
    /// page is zero-based. total comes from the out parameter of PcsStore.Search, and the prev/next
    /// checks use it with a page size of 100.
    /// </summary>
    private int page, total;
    /// <summary>
    /// Reentrancy guard, set while code rewrites the dropdowns, so that the
    /// SelectionChangeCommitted handlers ignore those changes.
    /// </summary>
    private bool changing;
    /// <summary>
    /// An empty string means no code is held; copy and favorite stay disabled until it has seven
    /// characters.
    /// </summary>
    private string selectedCode = "";

    public PcsView()
    {
        Dock = DockStyle.Fill; Padding = new Padding(12);
        var keyBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46 };
        query = new TextBox { Width = 320 };
        var find = new Button { Text = "查詢", AutoSize = true };
        var clear = new Button { Text = "清除查詢", AutoSize = true };
        keyBar.Controls.AddRange(new Control[] {
            new Label { Text = "PCS 代碼／關鍵字", AutoSize = true, Margin = new Padding(0,7,4,0) },
            query, find, clear });

        var pick = new TableLayoutPanel { Dock = DockStyle.Top, Height = 88, ColumnCount = 7, RowCount = 2 };
        for (int i = 0; i < 7; i++)
        {
            // A copy of the loop variable for the lambda below; capturing i directly would leave
            // every handler seeing its final value, 7.
            int position = i;
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285714f));
            pick.Controls.Add(new Label { Text = (i + 1) + " · " + PcsStore.Labels[i], AutoSize = true }, i, 0);
            choices[i] = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList,
                DropDownWidth = 550 };
            pick.Controls.Add(choices[i], i, 1);
            choices[i].SelectionChangeCommitted += (s, ev) =>
            {
                if (changing) return;
                changing = true;
                try
                {
                    // Later positions depend on this prefix, so all of them are emptied and only
                    // the next one is refilled. For example, committing index 2 clears indexes 3
                    // to 6 and fills index 3 again.
                    for (int j = position + 1; j < 7; j++)
                    {
                        choices[j].Items.Clear();
                        choices[j].SelectedIndex = -1;
                    }
                    // Index 6 is the last position, so nothing after it needs filling.
                    if (position < 6) Fill(position + 1);
                    selectedCode = ""; page = 0;
                    Search(); ShowPicked();
                }
                finally { changing = false; }
            };
        }

        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 500), SplitterDistance = 600 };
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true,
            AllowUserToAddRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        detail = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true,
            ScrollBars = ScrollBars.Vertical };
        picked = new Label { AutoSize = true, Font = new Font("Microsoft JhengHei UI", 12, FontStyle.Bold) };
        copy = new Button { Text = "複製完整 PCS 代碼", AutoSize = true, Enabled = false };
        var pickBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 };
        pickBar.Controls.Add(picked);
        pickBar.Controls.Add(copy);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        // Both get a getter instead of a value, so they read selectedCode when clicked rather than
        // when built.
        actions.Controls.Add(DrgBridge.Button("PCS", () => selectedCode));
        var favorite = PcsFavoriteUi.AddButton(() => selectedCode);
        actions.Controls.Add(favorite);
        // The favorite button follows copy's enabled state, so both are active only while a
        // seven-character code is held.
        copy.EnabledChanged += (s, ev) => favorite.Enabled = copy.Enabled;
        split.Panel1.Controls.Add(grid);
        split.Panel2.Controls.Add(detail);
        split.Panel2.Controls.Add(actions);
        split.Panel2.Controls.Add(pickBar);

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38 };
        prev = new Button { Text = "上一頁", Width = 80 };
        next = new Button { Text = "下一頁", Width = 80 };
        status = new Label { AutoSize = true, Margin = new Padding(7) };
        footer.Controls.AddRange(new Control[] { prev, next, status });

        // WinForms docks in reverse add order, so keyBar (added last) takes the very top, pick
        // sits under it, footer takes the bottom, and split fills what is left.
        Controls.Add(split);
        Controls.Add(footer);
        Controls.Add(pick);
        Controls.Add(keyBar);

        find.Click += (s, e) => { page = 0; Search(); };
        query.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                page = 0; Search();
            }
        };
        clear.Click += (s, e) => { query.Clear(); Reset(); };
        prev.Click += (s, e) => { if (page > 0) { page--; Search(); } };
        // A next page exists while the pages seen so far do not cover total. With total 250, page
        // 2 gives 300 < 250, which is false, so paging stops at the third page.
        next.Click += (s, e) => { if ((page + 1) * 100 < total) { page++; Search(); } };
        copy.Click += (s, e) => { if (copy.Enabled) Clipboard.SetText(selectedCode); };
        grid.SelectionChanged += (s, e) =>
        {
            // CurrentRow can be null or unbound while the grid rebinds, so ShowRow runs only for a
            // real DataRowView.
            if (grid.CurrentRow != null && grid.CurrentRow.DataBoundItem is DataRowView)
                ShowRow(((DataRowView)grid.CurrentRow.DataBoundItem).Row);
        };
        Load += (s, e) =>
        {
            // A load error is shown in the status bar instead of being thrown out of the Load
            // event.
            try { Reset(); }
            catch (Exception ex) { status.Text = "PCS 資料載入失敗：" + ex.Message; }
        };
    }

    /// <summary>
    /// Takes the first character of each selected dropdown from the left and stops at the first
    /// empty selection. If indexes 0 and 1 are set and index 2 is not, the result has two
    /// characters, even if later dropdowns hold values.
    /// </summary>
    private string Prefix()
    {
        var prefix = new System.Text.StringBuilder();
        foreach (var one in choices)
        {
            if (one.SelectedIndex < 0) break;
            string text = AppData.S(one.SelectedItem);
            if (text.Length == 0) break;
            prefix.Append(text[0]);
        }
        return prefix.ToString();
    }

    private void Fill(int position)
    {
        choices[position].Items.Clear();
        string prefix = Prefix();
        foreach (DataRow row in PcsStore.Options(position, prefix).Rows)
            choices[position].Items.Add(AppData.S(row[0]));
    }

    private void Reset()
    {
        changing = true;
        try
        {
            foreach (var one in choices) { one.Items.Clear(); one.SelectedIndex = -1; }
            Fill(0);
            page = 0;
            selectedCode = "";
            Search();
        }
        finally { changing = false; }
    }

    private void ShowPicked()
    {
        string prefix = Prefix();
        // Callers clear selectedCode first, so a prefix that is short or unknown to PcsStore.Read
        // shows as incomplete.
        if (prefix.Length == 7 && PcsStore.Read(prefix) != null) selectedCode = prefix;
        picked.Text = selectedCode.Length == 7 ? selectedCode + "（完整代碼）" : prefix + "（尚未選滿 7 碼）";
        copy.Enabled = selectedCode.Length == 7;
    }

    private void Search()
    {
        try
        {
            string prefix = Prefix();
            DataTable table = PcsStore.Search(query.Text, prefix, page, out total);
            grid.DataSource = table;
            // Only the code and longdes columns stay visible. A FillWeight of 23 against the
            // default 100 keeps the code column narrow.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Visible = column.Name == "code" || column.Name == "longdes";
                column.HeaderText = column.Name == "code" ? "PCS 代碼" : "原始中英文說明";
                if (column.Name == "code") column.FillWeight = 23;
            }
            prev.Enabled = page > 0;
            next.Enabled = (page + 1) * 100 < total;
            status.Text = "符合 " + total + " 筆 · 第 " + (page + 1) + " 頁 · 每頁 100 筆";
            // With no rows, the selection is cleared here; otherwise the grid's SelectionChanged
            // handler sets it from the current row.
            if (table.Rows.Count == 0)
            {
                selectedCode = "";
                detail.Clear();
                ShowPicked();
            }
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    private void ShowRow(DataRow row)
    {
        try
        {
            // A grid row overrides the code built from the dropdowns; copy is enabled only when
            // the row's code has seven characters.
            selectedCode = AppData.S(row["code"]);
            picked.Text = selectedCode + "（完整代碼）";
            copy.Enabled = selectedCode.Length == 7;
            detail.Text = PcsStore.Describe(row);
        }
        catch (Exception ex) { detail.Text = ex.Message; }
    }

    // Selects the choices corresponding to a known code prefix.
    public void SelectPrefix(string prefix)
    {
        // Rebuilds the dropdowns from scratch. For each position it fills the list, then picks the
        // first item whose text starts with that prefix character, ignoring case. It stops at the
        // end of the prefix or at the first miss. For "0D", it selects '0' and 'D', then fills
        // index 2 and leaves it unselected.
        changing = true;
        try
        {
            foreach (var one in choices) one.Items.Clear();
            for (int position = 0; position < 7; position++)
            {
                Fill(position);
                if (position >= prefix.Length) break;
                int found = -1;
                for (int i = 0; i < choices[position].Items.Count; i++)
                    if (AppData.S(choices[position].Items[i]).StartsWith(
                        prefix[position].ToString(), StringComparison.OrdinalIgnoreCase))
                    { found = i; break; }
                choices[position].SelectedIndex = found;
                if (found < 0) break;
            }
            page = 0;
            Search();
        }
        finally { changing = false; }
    }
}

internal class PcsIndexView : UserControl
{
    private readonly TextBox query, detail;
    private readonly TreeView tree;
    private readonly ComboBox codes, references;
    private readonly Button open, follow;
    private readonly Label status;
    /// <summary>
    /// Loaded once in the Load handler; Search does nothing while it is null.
    /// </summary>
    private DataTable data;
    /// <summary>
    /// Receives the code chosen with the open button.
    /// </summary>
    private readonly Action<string> select;

    public PcsIndexView(Action<string> onSelect)
    {
        select = onSelect;
        Dock = DockStyle.Fill; Padding = new Padding(12);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45 };
        query = new TextBox { Width = 350 };
        var find = new Button { Text = "查詢索引", AutoSize = true };
        var clear = new Button { Text = "清除查詢", AutoSize = true };
        bar.Controls.AddRange(new Control[] { query, find, clear });

        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 520), SplitterDistance = 550 };
        tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        detail = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true,
            ScrollBars = ScrollBars.Vertical };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 90, WrapContents = true };
        codes = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
        open = new Button { Text = "選擇 PCS 代碼", AutoSize = true };
        actions.Controls.Add(codes); actions.Controls.Add(open);
        actions.SetFlowBreak(open, true);
        references = new ComboBox { Width = 310, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 600 };
        follow = new Button { Text = "前往 use／see 參照", AutoSize = true, Enabled = false };
        actions.Controls.Add(references); actions.Controls.Add(follow);
        follow.Click += (s, e) =>
        {
            if (references.SelectedItem == null) return;
            // Commas become spaces, so each part of the reference becomes a separate word that
            // must match.
            query.Text = AppData.S(references.SelectedItem).Replace(",", " ");
            Search();
        };
        split.Panel1.Controls.Add(tree);
        split.Panel2.Controls.Add(detail);
        split.Panel2.Controls.Add(actions);
        status = new Label { Dock = DockStyle.Bottom, Height = 30 };

        Controls.Add(split);
        Controls.Add(status);
        Controls.Add(bar);
        find.Click += (s, e) => Search();
        clear.Click += (s, e) => { query.Clear(); Search(); };
        query.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } };
        tree.AfterSelect += (s, e) => ShowNode();
        open.Click += (s, e) => { if (codes.SelectedItem != null) select(AppData.S(codes.SelectedItem)); };
        Load += (s, e) =>
        {
            try
            {
                data = PcsStore.Query("SELECT * FROM indexpcs ORDER BY Index_Name,Pkey", new object[0]);
                Search();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
    }

    private void Search()
    {
        if (data == null) return;
        // An empty query gives no words, so All() is true and every row is shown.
        string[] words = Regex.Split(query.Text.Trim(), @"\s+").Where(w => w != "").ToArray();
        tree.BeginUpdate();
        tree.Nodes.Clear();
        // The lexical index is hierarchical. Empty columns are simply omitted,
        // but every non-empty level remains part of its original root-to-leaf path.
        var nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (DataRow row in data.Rows)
        {
            string[] path = new[] { "Index_Name", "Category", "Category2", "Category3", "Category4", "Category5" }
                .Select(f => AppData.S(row[f]).Trim()).Where(v => v != "").ToArray();
            string haystack = string.Join(" ", path) + " " + AppData.S(row["keyquery"]);
            // Every word must appear as a substring, ignoring case, somewhere in the path or the
            // row's keyquery text.
            if (!words.All(w => haystack.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            count++;
            TreeNode parent = null;
            string key = "";
            foreach (string element in path)
            {
                key += "\u001F" + element;
                TreeNode node;
                if (!nodes.TryGetValue(key, out node))
                {
                    node = new TreeNode(element) { Tag = new List<DataRow>() };
                    nodes[key] = node;
                    if (parent == null) tree.Nodes.Add(node);
                    else parent.Nodes.Add(node);
                }
                parent = node;
            }
            // A row is attached only to its deepest node; nodes above it keep empty lists, so
            // selecting them shows just their path. A row whose path columns are all empty is
            // still counted but appears nowhere in the tree.
            if (parent != null) ((List<DataRow>)parent.Tag).Add(row);
        }
        tree.EndUpdate();
        codes.Items.Clear();
        references.Items.Clear();
        follow.Enabled = open.Enabled = false;
        detail.Clear();
        status.Text = "符合 " + count + " 條 PCS 索引；選取下層項目查看代碼與參照。";
    }

    private void ShowNode()
    {
        codes.Items.Clear();
        references.Items.Clear();
        follow.Enabled = false;
        // Clearing the lists before this check means an empty selection leaves the action controls
        // empty, not stale.
        if (tree.SelectedNode == null) return;
        var rows = (List<DataRow>)tree.SelectedNode.Tag;
        var text = new System.Text.StringBuilder();
        text.AppendLine(tree.SelectedNode.FullPath);
        var codeSet = new HashSet<string>();
        foreach (DataRow row in rows)
        {
            foreach (string reference in new[] { "Category", "Category2", "Category3",
                "Category4", "Category5", "Other1", "Other2", "Other3",
                "Other4", "Other5", "Other6", "Other7" })
            {
                // Matches cells that start with "use", "see" or "see also" followed by a target.
                // The trimmed target is added once, since duplicates are skipped.
                Match m = Regex.Match(AppData.S(row[reference]), @"^(?:use|see(?: also)?)\s+(.+)$",
                    RegexOptions.IgnoreCase);
                if (m.Success && !references.Items.Contains(m.Groups[1].Value.Trim()))
                    references.Items.Add(m.Groups[1].Value.Trim());
            }
            // The Other columns are shown in the detail text, but codes are collected only from
            // the Code columns.
            foreach (string value in new[] { "Code3", "Code4", "Code5", "Code6", "Code7",
                "Other1", "Other2", "Other3", "Other4", "Other5", "Other6", "Other7" })
            {
                string item = AppData.S(row[value]);
                if (string.IsNullOrWhiteSpace(item)) continue;
                text.AppendLine("\r\n" + item);
                if (value.StartsWith("Code"))
                    foreach (Match code in Regex.Matches(item, @"(?<![A-Z0-9])[0-9A-HJ-NP-Z]{3,7}(?![A-Z0-9])"))
                        codeSet.Add(code.Value);
            }
        }
        // The HashSet removes codes repeated across rows, and the list is shown sorted.
        foreach (string code in codeSet.OrderBy(c => c)) codes.Items.Add(code);
        if (codes.Items.Count > 0) codes.SelectedIndex = 0;
        open.Enabled = codes.Items.Count > 0;
        // follow is enabled only when at least one use/see target was found; the first one is
        // preselected.
        if (references.Items.Count > 0) { references.SelectedIndex = 0; follow.Enabled = true; }
        detail.Text = text.ToString();
    }
}

/// <summary>
/// Hosts the PCS views as three tabs and routes favorite selections to the first tab.
/// </summary>
internal class PcsWorkspace : UserControl
{
    private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    /// <summary>
    /// Kept as a field so SelectCode can reach the classic view after construction.
    /// </summary>
    private readonly PcsClassicView classic = new PcsClassicView();

    public PcsWorkspace()
    {
        Dock = DockStyle.Fill;
        var classicTab = new TabPage("PCS 索引與選碼");
        classicTab.Controls.Add(classic);
        var searchTab = new TabPage("七碼／代碼查詢");
        searchTab.Controls.Add(new PcsView());
        var favoriteTab = new TabPage("常用術式");
        // A code picked in the favorites tab goes through SelectCode.
        favoriteTab.Controls.Add(new PcsFavoritesView(SelectCode));
        tabs.TabPages.Add(classicTab);
        tabs.TabPages.Add(searchTab);
        tabs.TabPages.Add(favoriteTab);
        Controls.Add(tabs);
    }

    public void SelectCode(string code)
    {
        // Switches to the first tab, the classic view, so the user sees the code being applied.
        tabs.SelectedIndex = 0;
        classic.SelectCode(code);
    }
}

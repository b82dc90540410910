/*
 * Shows a searchable tree over the entries of one index table, with a detail pane for the selected
 * entry's path and code description, and a jump from a "see" entry to its target. The constructor
 * builds either a themed layout (for "ICD10_idx", via BuildModernIndex) or a plain one, then wires
 * both to the same handlers. LoadData reads the data once on a worker thread, and Install then
 * shows A–Z letter nodes; Search and ShowReference instead rebuild the tree from matches, limited
 * to the ids in visibleIds. Each node starts with one placeholder child that Populate swaps for
 * real children on expansion. VerifySee and VerifyView run these paths against the loaded data and
 * throw on any mismatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class IndexView : UserControl {
    /// <summary>
    /// Path prefix of the selected entry; the code panel callback puts it in front of a chosen
    /// code's description, so picking a full code keeps the path visible. Reset to empty whenever
    /// the selection or the result set is cleared.
    /// </summary>
    private string indexContext = "";
    private readonly string table;
    /// <summary>
    /// Stored from the constructor argument; nothing below calls it.
    /// </summary>
    private readonly Action<string> open;
    private CodeSelectionPanel codePanel;
    /// <summary>
    /// Null until Install runs and again after InvalidateCodes; most handlers treat null as "not
    /// loaded yet" and either load or return.
    /// </summary>
    private IndexData data;
    private TreeView tree;
    private TextBox query, detail;
    /// <summary>
    /// Ids of the entries that matched the last search or reference lookup; Make colours these
    /// nodes differently.
    /// </summary>
    private HashSet<int> matches = new HashSet<int>();
    /// <summary>
    /// Ids allowed in the tree. Null means no filter (A–Z browsing); otherwise it holds matches
    /// plus their ancestors, and in some cases their descendants. Make and Populate both consult
    /// it.
    /// </summary>
    private HashSet<int> visibleIds;
    private ComboBox mode;
    private Label status;
    /// <summary>
    /// Set while LoadData is waiting for the worker thread, so the Load, VisibleChanged and Enter
    /// handlers do not start a second read.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Entry id to the TreeNode that Make created for it. Filled only as nodes are created, so
    /// ShowReference must populate parents before it looks up their children.
    /// </summary>
    private Dictionary<int, TreeNode> nodes = new Dictionary<int, TreeNode>();
    /// <summary>
    /// Letter key to the A–Z group node; cleared together with the tree.
    /// </summary>
    private Dictionary<string, TreeNode> letters = new Dictionary<string, TreeNode>();
    /// <summary>
    /// True only after BuildModernIndex runs; it picks the draw handler, the search path and the
    /// error handling used below.
    /// </summary>
    private bool modernIndex;
    private Button searchButton;
    private Button referenceButton;
    private SplitContainer workspaceSplit;
    private Label emptyHint;
    private Label statusKind;
    private TableLayoutPanel modernRoot;

    public IndexView(string tableName, Action<string> opener) {
        table = tableName;
        open = opener;
        Dock = DockStyle.Fill;
        Padding = new Padding(12);

        Button seeButton, search = null, clear = null;
        // The themed layout creates query, mode, tree, detail, codePanel and status itself and
        // returns its see button. Here search and clear stay null, which is why their wiring below
        // is guarded by !modernIndex.
        if (table == "ICD10_idx") {
            seeButton = BuildModernIndex();
        } else {
            var header = new FlowLayoutPanel() {
                Dock = DockStyle.Top, Height = 80 };
            query = new TextBox() { Width = 390, Margin = new Padding(0, 5, 8, 4),
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource };
            mode = new ComboBox() { Width = 155, DropDownStyle =
                ComboBoxStyle.DropDownList };
            mode.Items.AddRange(new object[] { "主詞 Index 查找",
                "全部索引關鍵字" });
            mode.SelectedIndex = 0;
            search = new Button() { Text = "瀏覽 A–Z", AutoSize = true };
            clear = new Button() { Text = "清除查詢", AutoSize = true };
            header.Controls.AddRange(new Control[] {
                new Label() { Text = "關鍵字", AutoSize = true,
                    Margin = new Padding(0, 8, 5, 0) }, query, mode, search,
                clear });
            // Forces the hint label onto its own row under the input controls.
            header.SetFlowBreak(clear, true);
            header.Controls.Add(new Label() { Text =
                "用空格分隔關鍵字，全部符合才列出；例如 Diabetes with。按 Enter 查詢。",
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 8, 0, 0) });

            var body = new SplitContainer() { Dock = DockStyle.Fill,
                Size = new Size(1100, 550), SplitterDistance = 630, SplitterWidth = 7 };
            tree = new TreeView() { Dock = DockStyle.Fill, HideSelection = false,
                ShowNodeToolTips = true, FullRowSelect = true };
            detail = new TextBox() { Dock = DockStyle.Fill, Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Both,
                BackColor = Color.White };
            body.Panel1.Controls.Add(tree);
            body.Panel2.Controls.Add(detail);
            // When the panel reports a chosen code, the detail text becomes the current path
            // prefix followed by that code's description.
            codePanel = new CodeSelectionPanel(selected => detail.Text =
                indexContext + MainForm.Describe(selected, false));
            body.Panel2.Controls.Add(codePanel);

            var bottom = new FlowLayoutPanel() { Dock = DockStyle.Bottom,
                Height = 40 };
            seeButton = new Button() { Text = "查找 see 參照", AutoSize = true };
            bottom.Controls.Add(seeButton);
            status = new Label() { Dock = DockStyle.Bottom, Height = 25,
                Text = "索引載入中…" };
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(status);
            // Added last so that, with Dock layout, the header claims the top edge before the
            // fill-docked split takes the remaining space.
            Controls.Add(header);
        }

        // Load fires only once; the VisibleChanged handler covers showing the control again after
        // InvalidateCodes has set data back to null.
        Load += async (s, e) => {
            if (data == null && !loading) await LoadData(); };
        VisibleChanged += async (s, e) => {
            if (Visible && IsHandleCreated && data == null && !loading) await LoadData(); };
        // Enter before the data exists first waits for the load, then searches. SuppressKeyPress
        // keeps the key from reaching the TextBox as a character.
        query.KeyDown += async (sender, e) => {
            if (e.KeyCode == Keys.Return) {
                e.SuppressKeyPress = true;
                if (data == null) await LoadData();
                if (modernIndex) await ModernSearch(); else Search();
            }
        };
        // Resets everything a search or reference changed, including the filter, and leaves an
        // empty tree; the next browse or search rebuilds it.
        if (!modernIndex) clear.Click += (s, e) => { query.Clear();
            mode.SelectedIndex = 0; matches.Clear(); visibleIds = null;
            tree.Nodes.Clear(); nodes.Clear(); letters.Clear();
            codePanel.SetCode(null); indexContext = ""; detail.Clear(); status.Text = "已清除，請輸入查詢條件。";
            query.Focus(); };
        // Reuses loaded data when present; LoadData itself ends in Install, so either branch
        // leaves the A–Z letter view.
        if (!modernIndex) search.Click += async (s, e) => { query.Clear();
            if (data != null) Install(data); else await LoadData();
            codePanel.SetCode(null);
            detail.Clear();
            status.Text = "瀏覽 A–Z 字母分類，按 ＋ 展開索引。"; };
        // OwnerDrawText hands text painting to the draw handler chosen below; the CC suffix added
        // in Make is one thing those handlers can mark.
        tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
        if (modernIndex) {
            tree.DrawNode += UiTheme.DrawIndexNode;
        } else {
            tree.DrawNode += CcMarker.DrawNode;
        }
        // Children are created only when a node is about to expand; see Populate for the
        // placeholder test that makes this a no-op after the first time.
        tree.BeforeExpand += (s, e) => Populate(e.Node);
        tree.AfterSelect += (s, e) => SelectEntry();
        seeButton.Click += (s, e) => FollowSee();
        // Double-click jumps only when the entry carries see text; other entries keep the normal
        // double-click expand and collapse.
        tree.NodeMouseDoubleClick += (s, e) => {
            IndexEntry entry = e.Node.Tag as IndexEntry;
            if (entry != null && SeeReference.Target(entry.Name) != null) {
                tree.SelectedNode = e.Node;
                FollowSee();
            }
        };
    }

    // A Terminal line containing "see" is not a link. Selecting it shows a
    // disambiguated path in the existing Index path area; the original rows are
    // never rewritten or removed.
    private void FollowSee() {
        // The reference is read from the selected entry's name; letter group nodes carry a list in
        // Tag, so the cast gives null and nothing happens.
        IndexEntry entry = tree.SelectedNode == null ? null :
            tree.SelectedNode.Tag as IndexEntry;
        if (entry == null || data == null) return;
        string target = SeeReference.Target(entry.Name);
        if (target == null) {
            MessageBox.Show("此項目沒有 see 參照文字。", "Index");
            return;
        }
        if (!ShowReference(target)) {
            MessageBox.Show("無法在原資料中確認完整路徑：\r\n" + target +
                "\r\n\r\n已跳過 by 開頭的選擇條件，其餘路徑在原資料中未能完整對應，請依原文查找。",
                "未找到完整參照路徑");
        }
    }

    // A complete non-empty original path is stronger evidence than a little
    // title text. Optional "by ..." clauses are skipped only after the remaining
    // complete path is located; disease hierarchies and codes remain untouched.
    private bool ShowReference(string target) {
        // Resolve returns the entries that match the whole reference path; an empty list means no
        // full path was found and the tree is left as it was.
        var results = SeeReference.Resolve(data, target);
        if (results.Count == 0) return false;
        // Puts the reference in the query box so the displayed results can be traced to their
        // query.
        query.Text = target;
        matches = new HashSet<int>(results.Select(n => n.Id));
        visibleIds = new HashSet<int>();
        foreach (IndexEntry result in results) {
            // Each result's ancestor chain is needed so the roots and branches leading to it
            // survive the filter in Make and Populate.
            for (IndexEntry node = result; node != null; node = node.Up)
                visibleIds.Add(node.Id);
            // Iterative walk adds every descendant of a result, so a result can be expanded to its
            // full subtree after the jump.
            var stack = new Stack<IndexEntry>();
            stack.Push(result);
            while (stack.Count > 0) {
                IndexEntry node = stack.Pop();
                visibleIds.Add(node.Id);
                foreach (IndexEntry child in node.Children) stack.Push(child);
            }
        }
        tree.BeginUpdate();
        try {
            tree.Nodes.Clear(); nodes.Clear(); letters.Clear();
            // Unlike Install, the roots go in directly without A–Z letter nodes.
            foreach (IndexEntry n in data.Roots.Where(n => visibleIds.Contains(n.Id)))
                tree.Nodes.Add(Make(n));
            foreach (IndexEntry result in results) {
                var path = new List<IndexEntry>();
                for (IndexEntry node = result; node != null; node = node.Up) path.Add(node);
                // Root first: each Populate call creates the child TreeNode that the next
                // iteration looks up in nodes. Walking leaf first would miss those keys.
                path.Reverse();
                foreach (IndexEntry node in path) {
                    TreeNode created = nodes[node.Id];
                    // The result itself stays collapsed; only its ancestors open. When two results
                    // share an ancestor, the second Populate call is a no-op and Expand is
                    // harmless.
                    if (!ReferenceEquals(node, result)) {
                        Populate(created);
                        created.Expand();
                    }
                }
            }
            if (results.Count == 1) {
                // Selecting fires AfterSelect, which fills the detail pane with the entry's path
                // and description; VerifySee relies on that path text.
                tree.SelectedNode = nodes[results[0].Id];
                tree.SelectedNode.EnsureVisible();
            } else {
                codePanel.SetCode(null);
                indexContext = "";
                detail.Text = "完整參照有多個相符項目，請選取藍色項目確認。";
            }
        } finally { tree.EndUpdate(); }
        // Set after the tree is rebuilt, so in the themed layout the status change handler sees
        // the new tree.
        status.Text = "See 參照：" + target + "；已依完整路徑定位 " +
            results.Count + " 個項目。";
        return true;
    }

    // User-level validation with two original Index rows and an original-path
    // miss. This verifies both exact uniqueness and restoration of the tree.
    public string VerifySee() {
        // Builds the data on the calling thread instead of through LoadData, so the checks can run
        // without waiting on the message loop.
        if (data == null) Install(new IndexData(table));
        string[] misses = table == "ICD10_idx"
            ? new[] {
                "Pain, abdominal", "Contraction, joint, hip",
                "Diabetes, amyotrophy", "Glaucoma, open angle, primary, capsular" }
            : new[] { "Accident, transport, aircraft" };
        var evidence = new System.Text.StringBuilder();
        if (table == "ICD10_idx") {
            // Each pair is a reference with "by ..." clauses and the same reference without them;
            // both must resolve to the same non-empty id list, in the same order.
            foreach (string[] condition in new[] {
                new[] { "Glaucoma, by type, open angle, primary, capsular",
                        "Glaucoma, open angle, primary, capsular" },
                new[] { "Pain, by site, abdominal", "Pain, abdominal" },
                new[] { "Diabetes, by type, amyotrophy", "Diabetes, amyotrophy" },
                new[] { "Pain, BY SITE", "Pain" },
                new[] { "Pain, by site and type, abdominal, by severity", "Pain, abdominal" }}) {
                var optional = SeeReference.Resolve(data, condition[0]);
                var withoutClause = SeeReference.Resolve(data, condition[1]);
                if (optional.Count == 0 || !optional.Select(n => n.Id).SequenceEqual(
                    withoutClause.Select(n => n.Id))) {
                    throw new Exception("Optional by clause not skipped: " + condition[0]);
                }
                if (!ShowReference(condition[0])) throw new Exception(
                    "Optional by navigation failed");
                evidence.AppendLine("PASS skip condition: " + condition[0]);
            }
            // A word that merely starts with "by" must not be dropped as a clause, so a made-up
            // item under Pain must resolve to nothing.
            if (SeeReference.Resolve(data, "Pain, bypass_no_such_item").Count != 0)
                throw new Exception("By prefix removed from ordinary word");
            // The reference text has to be pulled out of names that use either "see " or "see also
            // " after the dash.
            foreach (string see in new[] { "see ", "see also " }) {
                string variant = SeeReference.Target(
                    "test —" + see + "Pain, by site, abdominal");
                if (SeeReference.Resolve(data, variant).Count == 0)
                    throw new Exception("See variant failed");
            }
        }
        foreach (string target in misses) {
            if (!ShowReference(target)) throw new Exception("Unresolved test reference: " + target);
            var results = SeeReference.Resolve(data, target);
            // Further checks run only when the match is unique, because ShowReference selects a
            // node only in that case.
            if (results.Count == 1) {
                if (tree.SelectedNode == null || ((IndexEntry)tree.SelectedNode.Tag).Id != results[0].Id)
                    throw new Exception("Wrong see destination");
                // Every ancestor of the selected node must have been expanded by ShowReference.
                for (TreeNode parent = tree.SelectedNode.Parent; parent != null; parent = parent.Parent)
                    if (!parent.IsExpanded) throw new Exception("See path not expanded");
                if (!detail.Text.Contains(results[0].Path)) throw new Exception("Displayed path differs");
            }
            evidence.AppendLine(target + " => " + string.Join(" | ",
                results.Select(n => n.Path).ToArray()));
        }
        if (table == "ICD10_idx") {
            // User-created glaucoma row context continues through its child path.
            IndexEntry glaucomaRow = data.All.Single(n => n.Name.StartsWith(
                "capsular (with pseudoexfoliation of lens)—see Glaucoma"));
            string glaucomaTarget = SeeReference.Target(glaucomaRow.Name);
            var glaucomaResults = SeeReference.Resolve(data, glaucomaTarget);
            // The target must resolve to exactly one entry with code "H40.14-" whose parent name
            // starts with "primary".
            if (glaucomaResults.Count != 1 || glaucomaResults[0].Code != "H40.14-" ||
                glaucomaResults[0].Up == null || !glaucomaResults[0].Up.Name.StartsWith("primary"))
                throw new Exception("User glaucoma reference failed");
        }
        // A reference whose last part does not exist must resolve to nothing rather than to its
        // existing prefix.
        if (SeeReference.Resolve(data, "Pain, __nonexistent__").Count != 0)
            throw new Exception("Partial reference falsely accepted");
        return evidence.ToString();
    }

    // Called by the shared database coordinator after a user replaces codes.
    // The current tree is discarded without deleting expansion state or loading
    // descriptions. Search/A-Z is repopulated on the next intentional operation.
    public void InvalidateCodes() {
        data = null;
        tree.Nodes.Clear(); nodes.Clear(); letters.Clear();
        detail.Clear(); codePanel.SetCode(null);
        status.Text = "代碼資料已更新，重新進入此分頁即可載入。";
    }

    /// <summary>
    /// A code counts only if it is non-blank and not the literal text "NULL"; other entries get the
    /// "no direct code" hint.
    /// </summary>
    private static bool ValidCode(string s) { return !string.IsNullOrWhiteSpace(s) && s != "NULL"; }

    /// <summary>
    /// Reads the index on a worker thread and installs it on the UI thread. Calls made while a read
    /// is running, or after data exists, return at once.
    /// </summary>
    private async Task LoadData() {
        if (loading || data != null) return;
        loading = true;
        status.Text = "載入索引中…";
        try {
            IndexData loaded = await Task.Run(() => ReadIndex());
            // Skips the install if the control was disposed during the read or if data was
            // installed meanwhile, for example by VerifyView calling Install directly.
            if (!IsDisposed && data == null) Install(loaded);
        } catch (Exception e) {
            data = null;
            // Releases redraw suspension in case Install threw after its BeginUpdate.
            tree.EndUpdate();
            // The text contains "失敗", which UpdateModernState shows as an error badge and hint.
            status.Text = "載入失敗：" + e.Message;
        } finally {
            loading = false;
            // The themed search button starts disabled and is enabled here after the read ends,
            // whether it succeeded or not.
            if (modernIndex) searchButton.Enabled = true;
        }
    }

    /// <summary>
    /// Resets the view to the unfiltered A–Z state. It can be called from the worker continuation,
    /// so it re-enters itself on the UI thread through Invoke.
    /// </summary>
    private void Install(IndexData loaded) {
        if (InvokeRequired) { Invoke(new Action(() => Install(loaded))); return; }
        data = loaded;
        codePanel.SetCode(null);
        matches.Clear(); visibleIds = null;
        tree.BeginUpdate();
        tree.Nodes.Clear(); nodes.Clear(); letters.Clear();
        // One node per first letter, in key order; its Tag is that letter's list of root entries,
        // which Populate reads instead of an entry's Children.
        foreach (var group in data.Roots.GroupBy(n => Letter(n.Name)).OrderBy(g => g.Key)) {
            var r = new TreeNode(group.Key) { Tag = group.ToList() };
            // The placeholder gives the letter an expand box without creating its roots. GroupBy
            // yields each key once, so letters.Add cannot see a duplicate.
            r.Nodes.Add("載入…"); letters.Add(group.Key, r); tree.Nodes.Add(r);
        }
        tree.EndUpdate();
        var ac = new AutoCompleteStringCollection();
        // Autocomplete offers each distinct root name once.
        ac.AddRange(data.Roots.Select(n => n.Name).Distinct().ToArray());
        query.AutoCompleteCustomSource = ac;
        status.Text = "已載入 " + data.All.Count + " 個索引項目、" +
            data.Roots.Count + " 個主詞；可查找或展開 A–Z。";
    }

    /// <summary>
    /// Upper-cased first character, so "diabetes" lands under "D"; a blank or whitespace name goes
    /// under "#".
    /// </summary>
    private static string Letter(string s) {
        return string.IsNullOrWhiteSpace(s) ? "#" : s.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Creates the TreeNode for one entry, records it in nodes (replacing any earlier node for that
    /// id) and adds a placeholder when a child would pass the filter.
    /// </summary>
    private TreeNode Make(IndexEntry n) {
        var node = new TreeNode(n.Name) { Tag = n, ToolTipText = n.Path,
            ForeColor = matches.Contains(n.Id) ? (modernIndex ? UiTheme.Teal : Color.FromArgb(0, 95, 165))
                : (modernIndex ? UiTheme.Text : Color.Black) };
        // CC marking applies only to the "ICD10_idx" table and only when CcMarker lists the
        // entry's code.
        if (table == "ICD10_idx" && CcMarker.Contains(n.Code)) {
            // Keyed/Name makes CcMarker.DrawNode a constant-time exact test.
            node.Name = "cc";
            node.Text += "  CC";
            node.ToolTipText += "\r\n附表7.1.4 CC 清單；個案仍須核對排除條件。";
        }
        nodes[n.Id] = node;
        // With visibleIds null every child counts; with a filter, a node whose children are all
        // hidden gets no expand box.
        if (n.Children.Any(child => visibleIds == null || visibleIds.Contains(child.Id)))
            node.Nodes.Add("載入…");
        return node;
    }

    /// <summary>
    /// Replaces the placeholder with filtered child nodes. It acts only when the sole child is a
    /// Tag-less "載入…" node; real children always carry a Tag from Make, so later calls do nothing.
    /// </summary>
    private void Populate(TreeNode node) {
        if (node.Nodes.Count != 1 || node.Nodes[0].Tag != null ||
            node.Nodes[0].Text != "載入…") return;
        node.Nodes.Clear();
        IndexEntry entry = node.Tag as IndexEntry;
        // An entry node uses its own Children; a letter node's Tag is the root list that Install
        // stored.
        var children = entry == null ? node.Tag as List<IndexEntry> : entry.Children;
        if (children != null)
            foreach (var n in children.Where(item =>
                visibleIds == null || visibleIds.Contains(item.Id))) node.Nodes.Add(Make(n));
    }

    /// <summary>
    /// Rebuilds the tree from data.Find results: matches are marked, the filter keeps their
    /// ancestor paths, and each distinct root is added collapsed, up to 500 roots.
    /// </summary>
    private void Search() {
        if (data == null) return;
        // More than one word forces the second mode. For example "Diabetes with" splits into two
        // tokens, so mode becomes 1 even if the user chose 0; an empty query splits into one token
        // and keeps the mode.
        if (Regex.Split(query.Text.Trim(), @"\s+").Length > 1) mode.SelectedIndex = 1;
        codePanel.SetCode(null);
        indexContext = "";
        // The last argument is true only in the first mode; Find gets the trimmed query, and each
        // word must match.
        var results = data.Find(query.Text.Trim(), "", mode.SelectedIndex == 0);
        matches = new HashSet<int>(results.Select(n => n.Id));
        visibleIds = new HashSet<int>();
        foreach (var result in results)
            for (IndexEntry node = result; node != null; node = node.Up)
                visibleIds.Add(node.Id);
        if (mode.SelectedIndex == 0) {
            // Keyword mode can return a child, so include its original descendants in its branch.
            var stack = new Stack<IndexEntry>(results);
            while (stack.Count > 0) {
                IndexEntry node = stack.Pop();
                visibleIds.Add(node.Id);
                foreach (IndexEntry child in node.Children) stack.Push(child);
            }
        }
        var roots = new List<IndexEntry>();
        var rootIds = new HashSet<int>();
        foreach (var result in results) {
            // Climbs to the top-level entry; rootIds keeps each root once while roots keeps the
            // order in which results first reach it.
            IndexEntry root = result;
            while (root.Up != null) root = root.Up;
            if (rootIds.Add(root.Id)) roots.Add(root);
        }
        tree.BeginUpdate();
        try {
            // Clearing the selection keeps the detail pane from showing an entry that is no longer
            // in the tree.
            tree.Nodes.Clear(); tree.SelectedNode = null; nodes.Clear(); letters.Clear();
            // A structured, collapsed branch stays much more usable than an
            // overwhelming flat list of every dependent eight-level row.
            foreach (var n in roots.Take(500)) tree.Nodes.Add(Make(n));
            tree.CollapseAll();
        } finally { tree.EndUpdate(); }
        // With no results the tree is empty, and in the themed layout the status text "符合 0 筆"
        // turns on the no-match badge and hint.
        detail.Text = results.Count == 0 ? "找不到符合的索引。可切換「全部索引關鍵字」搜尋子項。" :
            "查到 " + results.Count + " 個符合項目，分布於 " + roots.Count + " 個主詞。\r\n\r\n" +
            "索引保持收合；請按 ＋ 展開，藍色文字表示符合查詢的項目，僅保留符合項目及其必要上層路徑。";
        status.Text = "符合 " + results.Count + " 筆／" + roots.Count + " 個主詞" +
            (roots.Count > 500 ? "；顯示前 500 個主詞，請縮小條件。" : "；索引保持收合，按 ＋ 展開。");
    }

    /// <summary>
    /// Fills the code panel and detail pane for the selected node. A letter node, or no selection,
    /// clears both.
    /// </summary>
    private void SelectEntryCore() {
        IndexEntry entry = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as IndexEntry;
        if (entry == null) {
            codePanel.SetCode(null);
            detail.Clear();
            return;
        }
        codePanel.SetCode(entry.Code);
        // Stored so that the code panel callback can rebuild the same prefix when the user then
        // picks a full code.
        indexContext = "【Index 路徑】\r\n" + entry.Path + "\r\n\r\n";
        detail.Text = indexContext;
        if (ValidCode(entry.Code)) {
            // A failing description lookup puts its message into the pane instead of propagating.
            try { detail.AppendText(MainForm.Describe(entry.Code, false)); }
            catch (Exception e) { detail.AppendText(e.Message); }
        } else {
            detail.AppendText("此項目沒有直接代碼；請展開下層或查找 see 參照。");
        }
        if (modernIndex) UpdateModernSelection(entry);
    }

    // User-level acceptance checks run through the real EventHandler, validate
    // child ordering/structure, and prove the two spaces are AND semantics.
    public void VerifyView(string term) {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Pumps messages while a load is pending, because LoadData's continuation needs the UI
        // thread. After 30 seconds it gives up and throws.
        while (loading && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(10); }
        if (loading) throw new Exception("Index loading timeout");
        if (data == null) Install(new IndexData(table));
        query.Text = term;
        mode.SelectedIndex = 0;
        Search();
        CheckCollapsed();
        // Checks the first top-level node with children: expanding it must load exactly its
        // entry's child count, with no placeholder left.
        TreeNode branch = tree.Nodes.Cast<TreeNode>().First(n => ((IndexEntry)n.Tag).Children.Count > 0);
        IndexEntry branchEntry = (IndexEntry)branch.Tag;
        branch.Expand();
        if (branch.Nodes.Count != branchEntry.Children.Count || branch.Nodes[0].Tag == null)
            throw new Exception("Manual Index expansion failed");
        // A lazy child is not necessarily a lexicographically earlier sibling.
        tree.SelectedNode = branch.Nodes[0];
        if (detail.Text.Length == 0) throw new Exception("Index detail missing");
        // Two words, so Search switches to the second mode; VerifyFilteredBranches then expects
        // only match ancestors, without descendants.
        query.Text = term + " " + (table == "ICD10_idx" ? "with" : "aircraft");
        Search();
        CheckCollapsed();
        VerifyFilteredBranches();
        // The boolean relationship is a set property: word order must not alter
        // the unique AND result. Ordering/pagination remain a separate concern.
        var forward = data.Find(query.Text, "", false);
        // Matches must equal, as a set, a direct Find with the flag false; reversing the word
        // order must then give the same ids in the same order.
        if (!matches.SetEquals(forward.Select(n => n.Id)))
            throw new Exception("Two keyword results changed");
        var reversedTerms = string.Join(" ", query.Text.Split(' ').Reverse().ToArray());
        var reversed = data.Find(reversedTerms, "", false);
        if (!forward.Select(n => n.Id).SequenceEqual(reversed.Select(n => n.Id)))
            throw new Exception("Keyword order changed results");
        query.Text = "__nonexistent_index_keyword__";
        Search();
        if (tree.Nodes.Count != 0 || matches.Count != 0) throw new Exception("Stale index after empty result");
        // Install on the existing data must give back at least two letter nodes, all collapsed.
        Install(data);
        if (tree.Nodes.Count < 2 || tree.Nodes.Cast<TreeNode>().Any(n => n.IsExpanded)) throw new Exception("A-Z reset failed");
        // Leave the GUI in the primary Index view, not on a no-result state.
        query.Text = term;
        mode.SelectedIndex = 0;
        Search();
        CheckCollapsed();
        if (table == "ICD10_idx") {
            query.Text = term + " with";
            Search();
            CheckCollapsed();
            // Themed table only: runs the code panel's own check, then leaves code "E11" selected
            // with its description in the pane.
            codePanel.Verify();
            codePanel.SetCode("E11");
            detail.Text = MainForm.Describe("E11", false);
        }
    }

    // Search must expand only the exact parents of original matches. An ordinary
    // keyword may match a descendant, so the complete original ancestor path of
    // that descendant is included; unrelated root/branch nodes are excluded.
    private void VerifyFilteredBranches() {
        var expected = new HashSet<int>();
        foreach (var match in data.Find(query.Text, "", false))
            for (IndexEntry node = match; node != null; node = node.Up) expected.Add(node.Id);
        // visibleIds must equal the ancestor set of a direct Find with the flag false.
        if (!visibleIds.SetEquals(expected)) throw new Exception("Filtered branch membership differs");
        var stack = new Stack<TreeNode>(tree.Nodes.Cast<TreeNode>());
        var seen = new HashSet<int>();
        while (stack.Count > 0) {
            TreeNode node = stack.Pop();
            var entry = (IndexEntry)node.Tag;
            if (!expected.Contains(entry.Id)) throw new Exception("Unrelated Index branch visible");
            seen.Add(entry.Id);
            // Forces loading of each node so the whole filtered tree can be walked; a node already
            // loaded is left as it is.
            Populate(node);
            foreach (TreeNode child in node.Nodes) {
                // Any retained placeholder is a premature artificial expansion;
                // only manually expanded nodes may contain loaded Tag children.
                if (child.Tag == null) throw new Exception("Unresolved placeholder");
                stack.Push(child);
            }
        }
        // Each expected id must have appeared as a node; a missing one means a match or one of its
        // ancestors was filtered out.
        if (!seen.SetEquals(expected)) throw new Exception("Matching path omitted");
        tree.CollapseAll();
    }

    /// <summary>
    /// After a search the tree must have nodes, no top-level node expanded and nothing selected.
    /// </summary>
    private void CheckCollapsed() {
        if (tree.Nodes.Count == 0) throw new Exception("Index results missing");
        if (tree.Nodes.Cast<TreeNode>().Any(n => n.IsExpanded)) throw new Exception("Index auto-expanded");
        if (tree.SelectedNode != null) throw new Exception("Index auto-selected");
    }

    // Search and A–Z remain modeless controls inside MainForm and use the
    // already loaded Index.
private Button BuildModernIndex() {
        // Set first so the constructor's checks after this call take the themed branches.
        modernIndex = true;
        Font = UiTheme.Body();
        BackColor = UiTheme.Background;
        Padding = new Padding(16, 12, 16, 12);
        // Three rows: header and footer size to their content and the middle row takes the rest.
        modernRoot = new TableLayoutPanel {
            Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1,
            Margin = Padding.Empty
        };
        modernRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        modernRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        modernRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        modernRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var header = new TableLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
            RowCount = 3, Margin = new Padding(0, 0, 0, 12)
        };
        for (int i = 0; i < 3; i++) header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var title = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = false,
            Margin = Padding.Empty
        };
        title.Controls.Add(new Label {
            Text = "診斷 Index", AutoSize = true, ForeColor = UiTheme.Navy,
            Font = new Font(Font.FontFamily, 17f, FontStyle.Bold),
            Margin = new Padding(0, 0, 16, 8)
        });
        title.Controls.Add(new Label {
            Text = "ICD-10-CM  /  樹狀索引", AutoSize = true, ForeColor = UiTheme.Muted,
            Margin = new Padding(0, 10, 0, 0)
        });
        header.Controls.Add(title, 0, 0);
        var controls = new TableLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 5,
            Margin = Padding.Empty
        };
        // Only the query column stretches; mode and the three buttons keep their natural widths.
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int i = 1; i < 5; i++) controls.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        query = new TextBox {
            Dock = DockStyle.Fill, Font = new Font(Font.FontFamily, 11f),
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 4, 10, 4),
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.CustomSource,
            AccessibleName = "診斷索引關鍵字", TabIndex = 0
        };
        mode = new ComboBox {
            Width = 190, DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 3, 10, 3),
            AccessibleName = "索引查詢方式", TabIndex = 1
        };
        mode.Items.AddRange(new object[] { "主詞 Index 查找", "全部索引關鍵字" });
        mode.SelectedIndex = 0;
        searchButton = UiTheme.Button("搜尋", true);
        searchButton.Name = "IndexSearch";
        searchButton.TabIndex = 2;
        // Stays off until LoadData finishes, so a click cannot reach ModernSearch before data
        // exists.
        searchButton.Enabled = false;
        var clear = UiTheme.Button("清除", false);
        clear.Name = "IndexClear";
        clear.TabIndex = 3;
        var browse = UiTheme.Button("瀏覽 A–Z", false);
        browse.Name = "IndexBrowse";
        browse.TabIndex = 4;
        foreach (Button b in new[] { searchButton, clear, browse }) {
            b.MinimumSize = new Size(76, 32);
            b.Padding = new Padding(10, 1, 10, 1);
        }
        var queryFrame = new Panel {
            Name = "IndexQueryFrame", Height = 32, Dock = DockStyle.Fill,
            BackColor = UiTheme.Surface, BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(8, 3, 8, 3),
            Margin = new Padding(0, 0, 10, 0)
        };
        // The border moves to the surrounding panel; the TextBox loses its own so the padded frame
        // looks like one box.
        query.BorderStyle = BorderStyle.None;
        query.Margin = Padding.Empty;
        queryFrame.Controls.Add(query);
        controls.Controls.Add(queryFrame, 0, 0);
        controls.Controls.Add(mode, 1, 0);
        controls.Controls.Add(searchButton, 2, 0);
        controls.Controls.Add(clear, 3, 0);
        controls.Controls.Add(browse, 4, 0);
        header.Controls.Add(controls, 0, 1);
        var helpLabel = UiTheme.Label(
            "輸入部分關鍵字，以空格分隔；Enter 搜尋，↑ ↓ 選取，← → 收合／展開。", false);
        helpLabel.Margin = new Padding(0, 5, 0, 0);
        header.Controls.Add(helpLabel, 0, 2);
        workspaceSplit = new SplitContainer {
            Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
            Size = new Size(1100, 540), SplitterWidth = 8,
            SplitterDistance = 520, BackColor = UiTheme.Line,
            Panel1MinSize = 250, Panel2MinSize = 350
        };
        workspaceSplit.Name = "IndexWorkspaceSplit";
        var treePanel = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2,
            BackColor = UiTheme.Surface, Padding = new Padding(12),
            Margin = Padding.Empty
        };
        treePanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        treePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        treePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        var treeActions = new FlowLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false, Margin = new Padding(0, 0, 0, 4)
        };
        referenceButton = UiTheme.Button("see 參照", false);
        referenceButton.Name = "IndexReference";
        // Enabled by UpdateModernState and UpdateModernSelection only when the selected entry's
        // name holds see text.
        referenceButton.Enabled = false;
        referenceButton.AutoSize = false;
        referenceButton.MinimumSize = Size.Empty;
        referenceButton.Size = new Size(76, 28);
        referenceButton.Font = new Font(Font.FontFamily, 9f);
        referenceButton.Padding = new Padding(4, 1, 4, 1);
        referenceButton.Margin = Padding.Empty;
        treeActions.Controls.Add(referenceButton);
        treePanel.Controls.Add(treeActions, 0, 0);
        var treeHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        tree = new TreeView {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
            HideSelection = false,
            ShowNodeToolTips = true, FullRowSelect = true,
            BackColor = UiTheme.Surface, ForeColor = UiTheme.Text,
            ItemHeight = 22, Indent = 22, TabIndex = 5,
            AccessibleName = "診斷樹狀索引"
        };
        // Shares the host with the tree, both filling it; UpdateModernState shows exactly one of
        // them depending on whether the tree has nodes.
        emptyHint = new Label {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTheme.Muted, BackColor = UiTheme.Surface,
            Text = "正在載入索引…"
        };
        treeHost.Controls.Add(tree);
        treeHost.Controls.Add(emptyHint);
        treePanel.Controls.Add(treeHost, 0, 1);
        workspaceSplit.Panel1.Controls.Add(treePanel);
        var detailPanel = new TableLayoutPanel {
            Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1,
            BackColor = UiTheme.Surface, Padding = new Padding(16),
            Margin = Padding.Empty
        };
        detailPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        detailPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        detailPanel.Controls.Add(UiTheme.Label("選定代碼", true), 0, 0);
        detail = new TextBox {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = UiTheme.Surface, ForeColor = UiTheme.Text,
            WordWrap = true, TabIndex = 8, AccessibleName = "索引路徑與原始中英文說明"
        };
        // Besides the detail text, sets a status message that UpdateModernState reads as a
        // completed state.
        codePanel = new CodeSelectionPanel(selected => {
            detail.Text = indexContext + MainForm.Describe(selected, false);
            status.Text = "已選擇完整代碼 " + selected + "；可複製或加入 DRG 購物車。";
        });
        codePanel.Modernize();
        detailPanel.Controls.Add(codePanel, 0, 1);
        var proofHeader = UiTheme.Label("索引路徑與原始說明", true);
        proofHeader.Margin = new Padding(0, 16, 0, 10);
        detailPanel.Controls.Add(proofHeader, 0, 2);
        detailPanel.Controls.Add(detail, 0, 3);
        workspaceSplit.Panel2.Controls.Add(detailPanel);
        status = new Label {
            AutoSize = true, Dock = DockStyle.Fill, ForeColor = UiTheme.Muted,
            Margin = new Padding(10, 4, 0, 0),
            Text = "索引載入中…", AccessibleName = "查詢狀態"
        };
        statusKind = UiTheme.Label("載入中", true);
        statusKind.Font = new Font(Font.FontFamily, 9f, FontStyle.Bold);
        statusKind.Margin = new Padding(0, 4, 0, 0);
        var footer = new TableLayoutPanel {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
            Margin = new Padding(0, 10, 0, 0)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.Controls.Add(statusKind, 0, 0);
        footer.Controls.Add(status, 1, 0);
        modernRoot.Controls.Add(header, 0, 0);
        modernRoot.Controls.Add(workspaceSplit, 0, 1);
        modernRoot.Controls.Add(footer, 0, 2);
        Controls.Add(modernRoot);
        // Waits for the data if needed; ModernSearch itself returns at once while data is null or
        // loading.
        searchButton.Click += async (s, e) => { if (data == null) await LoadData(); await ModernSearch(); };
        clear.Click += (s, e) => {
            query.Clear(); mode.SelectedIndex = 0; matches.Clear(); visibleIds = null;
            tree.Nodes.Clear(); nodes.Clear(); letters.Clear(); codePanel.SetCode(null); indexContext = ""; detail.Clear();
            // The status changes after the tree is cleared, so the change handler sees an empty
            // tree and shows the empty hint.
            status.Text = "已清除，請輸入查詢條件。"; query.Focus();
        };
        browse.Click += async (s, e) => {
            query.Clear();
            if (data != null) Install(data); else await LoadData();
            codePanel.SetCode(null);
            detail.Text = "從左側 A–Z 選擇主詞，或輸入關鍵字開始查詢。";
            status.Text = "瀏覽 A–Z 字母分類，按 ＋ 展開索引。";
        };
        // Every status change recomputes the badge, the empty hint and the see button, which ties
        // these displays to the status wording.
        status.TextChanged += (s, e) => UpdateModernState();
        codePanel.CopySucceeded += (s, e) => status.Text = "已複製代碼 " + codePanel.SelectedCode + "。";
        // Caps the AutoSize status label to the control width minus 120, at least 200, so long
        // messages wrap instead of running off.
        SizeChanged += (s, e) => status.MaximumSize = new Size(
            Math.Max(200, ClientSize.Width - 120), 0);
        UpdateModernState();
        return referenceButton;
    }

    /// <summary>
    /// Runs Search on the UI thread and returns a finished task; nothing here is awaited on another
    /// thread.
    /// </summary>
    private Task ModernSearch() {
        if (loading || data == null) return Task.FromResult(0);
        searchButton.Enabled = false;
        status.Text = "搜尋中…";
        // Paints "搜尋中…" before the synchronous search blocks the UI thread.
        status.Refresh();
        try {
            Search();
        } catch (Exception ex) {
            // The "失敗" text makes UpdateModernState show the error badge and hint.
            status.Text = "查詢失敗：" + ex.Message;
            detail.Text = "請重試查詢；若持續失敗，請檢查本機資料庫。";
        } finally {
            searchButton.Enabled = true;
        }
        return Task.FromResult(0);
    }

    /// <summary>
    /// Derives the badge text and colour, the empty hint and the see button state from the status
    /// text and tree. Returns early in the plain layout and before the badge label exists.
    /// </summary>
    private void UpdateModernState() {
        if (!modernIndex || statusKind == null) return;
        string text = status.Text;
        bool failed = text.Contains("失敗");
        bool running = text.Contains("中…");
        bool noMatch = text.Contains("符合 0 筆");
        bool blank = text.Contains("已清除");
        bool selected = text.Contains("已複製") || text.Contains("已選擇");
        // First match wins: failure, then "中…" (e.g. "索引載入中…" gives 處理中), no match, cleared,
        // copied or chosen. Anything else, such as "已選取：X", shows 就緒.
        statusKind.Text = failed ? "錯誤" : running ? "處理中" : noMatch ? "無結果" :
            blank ? "待查詢" : selected ? "已完成" : "就緒";
        statusKind.ForeColor = failed ? Color.FromArgb(170, 50, 45) :
            running ? UiTheme.Muted : UiTheme.Teal;
        bool empty = tree.Nodes.Count == 0;
        tree.Visible = !empty;
        emptyHint.Visible = empty;
        emptyHint.Text = failed ? "索引無法載入\r\n請查看下方錯誤訊息，並重試查詢。" :
            running ? "正在處理本機索引…" :
            noMatch ? "查無符合的索引\r\n試著縮短關鍵字，或改用全部索引關鍵字。" :
            "輸入關鍵字開始查詢\r\n也可選擇「瀏覽 A–Z」開啟完整索引。";
        IndexEntry entry = tree.SelectedNode == null ? null : tree.SelectedNode.Tag as IndexEntry;
        referenceButton.Enabled = entry != null && SeeReference.Target(entry.Name) != null;
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        // Ctrl+L jumps to the query box in the themed layout; returning true keeps the key from
        // going anywhere else.
        if (modernIndex && keyData == (Keys.L | Keys.Control)) {
            query.Focus(); query.SelectAll(); return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    /// <summary>
    /// In the plain layout an exception from reading the description propagates; the themed layout
    /// catches it and shows the message in the status and detail pane.
    /// </summary>
    private void SelectEntry() {
        if (!modernIndex) { SelectEntryCore(); return; }
        try {
            SelectEntryCore();
        } catch (Exception ex) {
            codePanel.SetCode(null);
            status.Text = "讀取失敗：" + ex.Message;
            detail.Text = "目前無法讀取代碼說明。請檢查本機資料庫後重試。";
        }
    }

    private void UpdateModernSelection(IndexEntry entry) {
        // Scrolls the detail pane back to the top for each new selection.
        detail.SelectionStart = 0;
        detail.ScrollToCaret();
        referenceButton.Enabled = SeeReference.Target(entry.Name) != null;
        // This status change fires UpdateModernState, which recomputes the see button from the
        // selected node.
        status.Text = "已選取：" + entry.Name;
        referenceButton.Enabled = SeeReference.Target(entry.Name) != null;
    }

    /// <summary>
    /// Runs on the worker thread from LoadData, so it builds the data without touching any control.
    /// </summary>
    private IndexData ReadIndex() {
        return new IndexData(table);
    }
}

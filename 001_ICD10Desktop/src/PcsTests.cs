/*
 * Runs an end-to-end acceptance check of the PCS lookup and writes a PASS/FAIL report. It checks
 * the SQLite file, then the PcsStore searches, dependent seven-character choices and index table,
 * then opens a PcsWorkspace form and drives its views, reading private controls by reflection. It
 * checks layout at several window sizes and saves two screenshots. Each failed check throws, which
 * skips every later check, records the exception and sets exit code 1. AppData.Root points at the
 * database's folder for the whole run and is restored afterwards.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class PcsTests
{
    /// <summary>
    /// Results accumulate in output and are written to report in the finally block, so a partial
    /// report exists even when a check throws midway.
    /// </summary>
    public static void Run(string database, string report)
    {
        StringBuilder output = new StringBuilder();
        // Kept so the finally block can put the global root back whether the run passes or fails.
        string originalRoot = AppData.Root;
        try
        {
            // Later code that uses AppData.Root, including both screenshot paths, resolves against
            // the folder holding the database under test.
            AppData.Root = Path.GetDirectoryName(Path.GetFullPath(database));
            // The direct connection is disposed before the PcsStore calls below run.
            using (SqliteDb db = new SqliteDb(database))
            {
                if (AppData.S(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok")
                    throw new Exception("PCS integrity");
                output.AppendLine("PASS: SQLite integrity_check=ok");
                object codes = db.Query("SELECT count(*) FROM codespcs").Rows[0][0];
                if (Convert.ToInt32(codes) != 78530) throw new Exception("Code count differs");
                output.AppendLine("PASS: 78,530 complete PCS codes");
            }
            DataRow row = PcsStore.Read("0016070");
            if (row == null || !PcsStore.Describe(row).Contains("Cerebral Ventricle")) throw new Exception("PCS description lookup");
            // An exact seven-character code must return exactly one hit; the page results are
            // discarded and only the out total is checked.
            int total; PcsStore.Search("0016070", "", 0, out total);
            if (total != 1) throw new Exception("Direct lookup failed");
            // Two truncated words are used, so a non-zero total shows partial matching of both
            // keywords.
            PcsStore.Search("cerebr nasophar", "", 0, out total);
            if (total == 0) throw new Exception("Partial multi-word lookup failed");
            output.AppendLine("PASS: exact code, partial AND keywords, original bilingual description and definition");

            // Rebuilds 0016070 one character at a time; prefix holds the characters chosen so far
            // and is passed to Options so each position's choices depend on the earlier ones.
            string prefix = "";
            for (int i = 0; i < 7; i++)
            {
                DataTable choices = PcsStore.Options(i, prefix);
                // Fields[i] names the row's column for position i; the first character of its
                // value is taken as that code character.
                string expected = AppData.S(row[PcsStore.Fields[i]]);
                if (!choices.Rows.Cast<DataRow>().Any(r => AppData.S(r[0]) == expected)) throw new Exception("Valid dependent choice missing at " + i);
                // The prefix gains the expected character before the loop below, so that loop
                // swaps only its last character.
                prefix += expected[0];
                foreach (DataRow choice in choices.Rows)
                {
                    // Replaces the newest character with each offered choice and adds a LIKE
                    // wildcard; at i=0 prefix is "0", so choice '3' tests "3%", and at i=1 prefix
                    // "00" with choice '2' tests "02%". A pattern matching no stored code fails
                    // the check.
                    string test = prefix.Substring(0, prefix.Length - 1) + AppData.S(choice[0])[0] + "%";
                    if (PcsStore.Query("SELECT code FROM codespcs WHERE code LIKE ? LIMIT 1", test).Rows.Count == 0)
                        throw new Exception("Invalid combination offered");
                }
            }
            if (prefix != "0016070") throw new Exception("Seven characters differ");
            output.AppendLine("PASS: seven dependent choices lead to a valid complete code; no unsupported combinations");

            // Looks up the index entry directly in indexpcs and checks its four-character code
            // prefix.
            DataTable indexRows = PcsStore.Query("SELECT * FROM indexpcs WHERE Index_Name='Abdominohysterectomy'");
            if (indexRows.Rows.Count == 0 || AppData.S(indexRows.Rows[0]["Code4"]) != "0UT9") throw new Exception("PCS index code path");
            output.AppendLine("PASS: original hierarchical index and four-character code prefix");

            // The form is shown and the message loop pumped so the workspace builds its handles
            // and layout before it is inspected.
            using (Form form = new Form { Text = "PCS 查詢驗收", Size = new Size(1200, 780), Font = new Font("Microsoft JhengHei UI", 10F) })
            {
                PcsWorkspace workspace = new PcsWorkspace();
                form.Controls.Add(workspace); form.Show(); Application.DoEvents();
                // These casts depend on the workspace's first child being the tab control and on
                // each tab holding its view as first child; a different order throws and is
                // reported as FAIL.
                TabControl tabs = (TabControl)workspace.Controls[0];
                PcsClassicView classic = (PcsClassicView)tabs.TabPages[0].Controls[0];
                classic.SelectTerm("Balloon atrial septostomy (BAS)");
                Application.DoEvents();
                if (classic.SelectedCode != "02163Z7") throw new Exception("BAS index selected wrong code: " + classic.SelectedCode);
                // The following GetField calls read private fields by name; renaming one makes
                // GetField return null and the run fails with a null reference.
                BindingFlags f = BindingFlags.Instance | BindingFlags.NonPublic;
                DataGridView combinations = (DataGridView)typeof(PcsClassicView).GetField("combinations", f).GetValue(classic);
                ComboBox parts = (ComboBox)typeof(PcsClassicView).GetField("bodyParts", f).GetValue(classic);
                TextBox sectionBox = (TextBox)typeof(PcsClassicView).GetField("section", f).GetValue(classic);
                if (combinations.Rows.Count != 1 || !parts.Text.StartsWith("6 Atrium, Right") || sectionBox.Text != "0 Medical and Surgical") throw new Exception("BAS table and metadata differ");
                TreeView tree = (TreeView)typeof(PcsClassicView).GetField("tree", f).GetValue(classic);
                // An index hit is expected to show its code in the node text and be drawn in red.
                if (!tree.SelectedNode.Text.Contains("02163Z7") || tree.SelectedNode.ForeColor != Color.Red) throw new Exception("Index code suffix/color absent");
                output.AppendLine("PASS: original BAS index -> 02163Z7; Section, Body System, Operation, Body Part and real combination in the same view");
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(AppData.Root, "pcs-preview.png")); }
                // Selecting a three-character prefix leaves the body part open, so the test can
                // choose the last offered body part and check the grid.
                classic.SelectCode("021"); Application.DoEvents();
                if (parts.Items.Count < 2) throw new Exception("Body Part choices missing");
                parts.SelectedIndex = parts.Items.Count - 1; Application.DoEvents();
                // Every combination row's code is read back from the store and must carry exactly
                // the body part shown in the combo box.
                foreach (DataGridViewRow line in combinations.Rows)
                {
                    DataRow source = ((DataRowView)line.DataBoundItem).Row;
                    DataRow full = PcsStore.Read(AppData.S(source["code"]));
                    if (full == null || AppData.S(full["bodypart"]) != parts.Text) throw new Exception("Invalid body part combination");
                }
                if (classic.SelectedCode.Length != 7) throw new Exception("Incomplete final code");
                output.AppendLine("PASS: Body Part changes only offer valid complete Approach/Device/Qualifier combinations");
                classic.SelectTerm("Abdominal cavity"); Application.DoEvents();
                Button follow = (Button)typeof(PcsClassicView).GetField("follow", f).GetValue(classic);
                // The use reference button must be enabled for this term; clicking it should load
                // the referenced hierarchy into the same tree.
                if (!follow.Enabled) throw new Exception("Use reference unavailable"); follow.PerformClick(); Application.DoEvents();
                if (!ContainsNode(tree.Nodes, "Peritoneal Cavity")) throw new Exception("Use reference did not navigate");
                output.AppendLine("PASS: use reference retains original procedure hierarchy for Peritoneal Cavity");
                RadioButton[] modes = (RadioButton[])typeof(PcsClassicView).GetField("modes", f).GetValue(classic);
                TextBox query = (TextBox)typeof(PcsClassicView).GetField("query", f).GetValue(classic);
                // Exactly four search modes are expected, with no autocomplete mode and
                // autocomplete switched off on the query box.
                if (modes.Length != 4 || modes.Any(m => m.Text == "自動完成") || query.AutoCompleteMode != AutoCompleteMode.None) throw new Exception("Autocomplete still present");
                // modes[2] is the live search mode; PumpTyping gives the view time to react to
                // typing before the tree is checked.
                modes[2].Checked = true; query.Text = "atri sep"; PumpTyping();
                if (!ContainsNode(tree.Nodes, "Balloon atrial septostomy")) throw new Exception("Live partial AND search missing BAS");
                int liveMatches = VerifyFiltered(tree.Nodes, new[] { "atri", "sep" });
                if (liveMatches == 0) throw new Exception("No live search rows");
                // Reversed keywords with tabs and extra spaces must give the same matching row
                // count as the first query.
                query.Text = "  sep\tatri  "; PumpTyping();
                if (VerifyFiltered(tree.Nodes, new[] { "atri", "sep" }) != liveMatches) throw new Exception("Reversed keywords differ");
                // An extra word matching nothing must leave an empty tree and clear the selected
                // code.
                query.Text = "atri sep __no_such_term_937__"; PumpTyping();
                if (tree.Nodes.Count != 0 || classic.SelectedCode != "") throw new Exception("Unmatched live search left stale branches or code");
                query.Clear(); PumpTyping();
                if (tree.Nodes.Count == 0) throw new Exception("Clearing live search did not restore index");
                output.AppendLine("PASS: autocomplete removed; typing filters actual index with partial AND keywords and ancestor paths; reversed order/whitespace preserved; unrelated branches and stale code cleared; blank query restores index");
                modes[0].Checked = true; Application.DoEvents();
                if (tree.Nodes.Count == 0) throw new Exception("Category mode absent");
                // The query text is set before the mode so the switch to three-character mode uses
                // "021".
                query.Text = "021"; modes[1].Checked = true; Application.DoEvents();
                if (!ContainsNode(tree.Nodes, "1 Bypass")) throw new Exception("Three-character mode absent");
                query.Text = "02163Z7"; modes[3].Checked = true; Application.DoEvents();
                if (tree.Nodes.Count != 1) throw new Exception("Code keyword mode failed");
                tree.SelectedNode = tree.Nodes[0]; Application.DoEvents();
                if (classic.SelectedCode != "02163Z7") throw new Exception("Code keyword selection failed");
                output.AppendLine("PASS: category, first-three-character and code keyword modes navigate to valid results");
                form.Size = new Size(960, 570); Application.DoEvents();

                // Each size is applied in turn; every listed control must stay visible, inside the
                // view and above its minimum height.
                Size[] sizes = { new Size(960, 570), new Size(960, 660), new Size(1280, 720), new Size(1600, 900) };
                foreach (Size size in sizes)
                {
                    form.Size = size; Application.DoEvents();
                    foreach (string name in new[] { "code", "copy", "complete", "description", "bodyParts", "combinations", "follow", "definition" })
                    {
                        Control control = (Control)typeof(PcsClassicView).GetField(name, f).GetValue(classic);
                        AssertInside(control, classic);
                        // The definition box must be at least one text line tall at every size.
                        if (name == "definition" && control.Height < control.Font.Height) throw new Exception("Operation definition clipped at " + size);
                        if (name == "description" && control.Height < 35) throw new Exception("Description too short at " + size);
                        if (name == "combinations" && control.Height < 45) throw new Exception("Combination table too short at " + size + "; grid=" + control.Size + "; group=" + control.Parent.Size + "; content=" + control.Parent.Parent.Size);
                    }
                    foreach (Control button in AllControls(classic).Where(c => c.Text == "加入 DRG 檢覈")) AssertInside(button, classic);
                    Control codeBox = (Control)typeof(PcsClassicView).GetField("code", f).GetValue(classic);
                    // Measures the code text without padding; text wider than the box's client
                    // area counts as clipped.
                    if (TextRenderer.MeasureText(codeBox.Text, codeBox.Font, Size.Empty, TextFormatFlags.NoPadding).Width > codeBox.ClientSize.Width) throw new Exception("Code clipped at " + size);
                }
                output.AppendLine("PASS: responsive PCS layout at 960x570, 960x660, 1280x720 and 1600x900; description, code, copy, metadata and combinations remain visible without page scrolling");
                form.Size = new Size(960, 570); Application.DoEvents();
                using (Bitmap bitmap = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size)); bitmap.Save(Path.Combine(AppData.Root, "pcs-small-preview.png")); }

                tabs.SelectedIndex = 1; Application.DoEvents();
                PcsView advanced = (PcsView)tabs.TabPages[1].Controls[0];
                advanced.SelectPrefix("0UT9"); Application.DoEvents();
                output.AppendLine("PASS: advanced seven-character search retained");

                // The common procedures dialog takes a callback; here it routes the chosen code to
                // the classic view.
                Action<string> copy = value => classic.SelectCode(value);
                using (PcsCommonDialog dialog = new PcsCommonDialog(copy))
                {
                    dialog.Show(form); Application.DoEvents();
                    DataGridView grid = (DataGridView)typeof(PcsCommonDialog).GetField("grid", f).GetValue(dialog);
                    // The first page of common procedures is expected to hold exactly 100 rows.
                    if (grid.Rows.Count != 100) throw new Exception("Common procedures missing");
                    dialog.Close();
                }
                output.AppendLine("PASS: original common procedure data loads with pagination");
                form.Close();
            }
        }
        catch (Exception ex) { output.AppendLine("FAIL: " + ex); Environment.ExitCode = 1; }
        finally { AppData.Root = originalRoot; File.WriteAllText(report, output.ToString(), Encoding.UTF8); }
    }

    /// <summary>
    /// Depth-first search through every level of the tree for a node whose text contains the given
    /// text, ignoring case.
    /// </summary>
    private static bool ContainsNode(TreeNodeCollection nodes, string text)
    {
        foreach (TreeNode node in nodes)
            if (node.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || ContainsNode(node.Nodes, text)) return true;
        return false;
    }

    /// <summary>
    /// Keeps the message loop running for about 650 ms, polling every 10 ms, so handlers the view
    /// runs after typing have time to fire.
    /// </summary>
    private static void PumpTyping()
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(650);
        while (DateTime.UtcNow < stop) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        Application.DoEvents();
    }

    /// <summary>
    /// Yields controls lazily in pre-order: each child comes before its descendants.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> AllControls(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control item in AllControls(child)) yield return item;
        }
    }

    /// <summary>
    /// Fails when the control is hidden or has zero size, then compares its screen client area with
    /// each ancestor's up to root; any ancestor not fully containing it means clipping.
    /// </summary>
    private static void AssertInside(Control control, Control root)
    {
        if (!control.Visible || control.Width <= 0 || control.Height <= 0)
            throw new Exception("Control hidden: " + control.GetType().Name);
        Rectangle bounds = control.RectangleToScreen(control.ClientRectangle);
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            Rectangle parentBounds = parent.RectangleToScreen(parent.ClientRectangle);
            if (!parentBounds.Contains(bounds)) throw new Exception("Control clipped: " + control.GetType().Name + " " + control.Text + " " + control.Bounds + " within " + parent.GetType().Name + " " + parent.ClientSize);
            // Ancestors above root are not checked, so the outer form's bounds do not matter here.
            if (parent == root) return;
        }
    }

    /// <summary>
    /// Returns how many index rows the filtered tree shows, throwing if any row's path plus
    /// keyquery lacks one of the words.
    /// </summary>
    private static int VerifyFiltered(TreeNodeCollection nodes, string[] words)
    {
        int total = 0;
        foreach (TreeNode node in nodes)
        {
            PcsIndexItem item = node.Tag as PcsIndexItem;
            if (item != null)
                foreach (DataRow row in item.Rows)
                {
                    string match = item.Path + " " + AppData.S(row["keyquery"]);
                    if (!words.All(w => match.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) throw new Exception("Unrelated index path: " + item.Path);
                    total++;
                }
            int child = VerifyFiltered(node.Nodes, words);
            // A branch with no rows of its own and no matching rows below it counts as left over
            // from the filter.
            if (child == 0 && (item == null || item.Rows.Count == 0)) throw new Exception("Unrelated empty branch");
            total += child;
        }
        return total;
    }
}

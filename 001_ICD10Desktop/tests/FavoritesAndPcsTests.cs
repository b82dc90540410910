/*
 * Drives the PCS workspace and the favourites workspace through the main window. In the classic
 * view the test covers index terms, the tree, the combination grid, search modes, references and
 * the common-procedure dialog. The seven-character view is filled one box at a time. In
 * favourites, CM entries are added, filtered, edited and deleted, and PCS sets are added,
 * reordered, opened in PCS and deleted. Every modal editor or confirmation is answered through
 * Desktop.OnWindow, registered before the button that opens it.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class FavoritesAndPcsTests
{
    static void Commit(ComboBox box, char value)
    {
        // Selects the first item whose text starts with value, or clears the selection when none
        // does. SelectionChangeCommitted is not raised by setting SelectedIndex in code, so its
        // protected raiser is invoked by reflection.
        box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex(item => item.ToString()[0] == value);
        typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
    }

    static void Confirm()
    {
        // Setting DialogResult closes the matching confirmation as accepted; the title must start
        // with 刪除 or equal 確認刪除.
        Desktop.OnWindow(f => f.Text.StartsWith("刪除") || f.Text == "確認刪除", f => f.DialogResult = DialogResult.OK);
    }

    [Fact]
    public void PcsCodeIsFoundThroughTheIndexTheSevenCharactersAndCommonProcedures()
    {
        using (var form = Desktop.Open())
        {
            var workspace = Desktop.View<PcsWorkspace>(form, "PCS 查詢");
            var tabs = (TabControl)workspace.Controls[0];
            var classic = (PcsClassicView)tabs.TabPages[0].Controls[0];
            Desktop.Pump(() => Desktop.Field<TreeView>(classic, "tree").Nodes.Count > 0);
            classic.SelectTerm("Balloon atrial septostomy (BAS)");
            // The index term resolves to 02163Z7, and the body part box shows the option for its
            // fourth character, 6.
            Assert.Equal("02163Z7", classic.SelectedCode);
            Assert.Equal("6 Atrium, Right", Desktop.Field<ComboBox>(classic, "bodyParts").Text);
            classic.SelectTerm("Abdominal cavity");
            Desktop.Field<Button>(classic, "follow").PerformClick();
            var tree = Desktop.Field<TreeView>(classic, "tree");
            // The path is D, then the first child twice. The node text ends with the
            // four-character table prefix 0W9G, and the selected code starts as 0W9G00Z.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "D").Nodes[0].Nodes[0];
            Assert.Equal("Peritoneal Cavity  0W9G", tree.SelectedNode.Text);
            Assert.Equal("0W9G00Z", classic.SelectedCode);
            // Picking the approach cell of combination row 3 changes the code to 0W9G3ZZ.
            Desktop.Field<DataGridView>(classic, "combinations").CurrentCell = Desktop.Field<DataGridView>(classic, "combinations").Rows[3].Cells["approach"];
            Assert.Equal("0W9G3ZZ", classic.SelectedCode);
            var modes = Desktop.Field<RadioButton[]>(classic, "modes");
            Desktop.Field<TextBox>(classic, "query").Text = "0UT";
            // Checking a mode button reruns the query. Mode 1 takes "0UT" as a code prefix, and
            // mode 3 leaves only the one title that contains both words.
            modes[1].Checked = true;
            Assert.Equal("T Resection", tree.Nodes[0].Nodes[0].Nodes[0].Text);
            Desktop.Field<TextBox>(classic, "query").Text = "nasophar synthetic";
            modes[3].Checked = true;
            Assert.Equal("00160J0 · Bypass Cerebral Ventricle to Nasopharynx with Synthetic Substitute, Open Approach", tree.Nodes.Cast<TreeNode>().Single().Text);
            classic.SelectTerm("Abdominohysterectomy");
            // Selecting the term's first child fills the reference box with "Resection, Uterus".
            tree.SelectedNode = tree.SelectedNode.Nodes[0];
            Assert.Equal("Resection, Uterus", Desktop.Field<ComboBox>(classic, "references").Text);
            // The dialog is shown modeless so the test keeps control. choose hands 00160J6 to
            // classic.SelectCode, after which the reference list is empty.
            using (var common = new PcsCommonDialog(classic.SelectCode))
            {
                common.Show(form);
                Desktop.Pump(() => Desktop.Field<DataGridView>(common, "grid").Rows.Count == 6);
                var grid = Desktop.Field<DataGridView>(common, "grid");
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["code"].Value == "00160J6").Cells["code"];
                Desktop.Field<Button>(common, "choose").PerformClick();
            }
            Assert.Equal("00160J6", classic.SelectedCode);
            Assert.Empty(Desktop.Field<ComboBox>(classic, "references").Items);

            tabs.SelectedIndex = 1;
            var seven = (PcsView)tabs.TabPages[1].Controls[0];
            // Waits until the first box of the seven-character view has items.
            Desktop.Pump(() => Desktop.Field<ComboBox[]>(seven, "choices")[0].Items.Count > 0);
            var choices = Desktop.Field<ComboBox[]>(seven, "choices");
            Commit(choices[0], '0');
            // With section 0 chosen, the second box lists only these four body systems.
            Assert.Equal(new[] { "0 Central Nervous System and Cranial Nerves", "2 Heart and Great Vessels", "U Female Reproductive System", "W Anatomical Regions, General" }, choices[1].Items.Cast<string>().ToArray());
            // Zip pairs boxes 2 to 7 with the characters of "016070", which builds 0016070 one
            // position at a time.
            foreach (var pair in choices.Skip(1).Zip("016070", (box, value) => new { box, value })) Commit(pair.box, pair.value);
            Assert.Equal("0016070（完整代碼）", Desktop.Field<Label>(seven, "picked").Text);
            Assert.Contains("根本手術定義：Altering the route of passage", Desktop.Field<TextBox>(seven, "detail").Text);
        }
    }

    [Fact]
    public void CmFavouritesAreSavedFoundEditedAndDeleted()
    {
        using (var form = Desktop.Open())
        {
            var workspace = Desktop.View<FavoritesWorkspace>(form, "常用代碼");
            var view = (PersonalView)Desktop.All<TabControl>(workspace).First().TabPages[0].Controls[0];
            // Lowercase "e11" is matched to list its child codes, E11.9 is picked, and the memo is
            // set so that the later query "門診" still finds the entry.
            Desktop.OnWindow(f => f is FavoriteEditor, editor => {
                Desktop.Field<ComboBox>(editor, "department").Text = "內分泌科";
                Desktop.Field<TextBox>(editor, "code").Text = "e11";
                Desktop.Press(editor, "比對");
                var children = Desktop.Field<ComboBox>(editor, "children");
                children.SelectedIndex = children.Items.Cast<CodeChoice>().ToList().FindIndex(c => c.Code == "E11.9");
                Desktop.Field<TextBox>(editor, "memo").Text = "門診最常見";
                Desktop.Press(editor, "儲存");
            });
            Desktop.Press(view, "新增常用代碼");
            var grid = Desktop.All<DataGridView>(view).Single();
            Assert.Equal("E11.9", grid.Rows.Cast<DataGridViewRow>().Single().Cells["code"].Value);
            Assert.Contains("Type 2 diabetes mellitus without complications", Desktop.Field<TextBox>(view, "summary").Text);
            Desktop.Type(Desktop.Field<TextBox>(view, "query"), "門診");
            Assert.Equal(1, grid.Rows.Count);
            Desktop.OnWindow(f => f is FavoriteEditor, editor => {
                // Editing changes only the code; clearing the query afterwards shows every row
                // again.
                Desktop.Field<TextBox>(editor, "code").Text = "E11.65";
                Desktop.Press(editor, "儲存");
            });
            Desktop.Press(view, "編輯");
            Desktop.Type(Desktop.Field<TextBox>(view, "query"), "");
            Assert.Equal("E11.65", grid.Rows.Cast<DataGridViewRow>().Single().Cells["code"].Value);
            Confirm();
            Desktop.Press(view, "刪除");
            Assert.Equal(0, grid.Rows.Count);
        }
    }

    [Fact]
    public void PcsFavouriteSetsAreSavedEditedDeletedAndOpenTheCodeInPcs()
    {
        using (var form = Desktop.Open())
        {
            var workspace = Desktop.View<FavoritesWorkspace>(form, "常用代碼");
            var tabs = Desktop.All<TabControl>(workspace).First();
            tabs.SelectedIndex = 1;
            var view = (PcsFavoritesView)tabs.TabPages[1].Controls[0];
            Desktop.OnWindow(f => f is PcsFavoriteEditor, editor => {
                Desktop.Field<TextBox>(editor, "title").Text = "腦室分流";
                // Lowercase, comma-separated input is stored uppercase, in the given order.
                Desktop.Field<TextBox>(editor, "input").Text = "00160j6, 0016070";
                Desktop.Press(editor, "儲存術式");
            });
            Desktop.Press(view, "新增術式");
            var items = Desktop.Field<DataGridView>(view, "items");
            Assert.Equal(new object[] { "00160J6", "0016070" }, items.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value).ToArray());
            Desktop.OnWindow(f => f is PcsFavoriteEditor, editor => {
                var codes = Desktop.Field<DataGridView>(editor, "codes");
                codes.CurrentCell = codes.Rows[1].Cells[0];
                // Moving the second code up swaps the pair before saving.
                Desktop.Press(editor, "上移");
                Desktop.Press(editor, "儲存術式");
            });
            Desktop.Press(view, "編輯");
            Assert.Equal(new object[] { "0016070", "00160J6" }, items.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value).ToArray());
            // This button switches the main tabs to PCS, whose classic view then holds 0016070;
            // the favourites tab is reselected before deleting.
            Desktop.Press(view, "查詢所選 PCS");
            var pcs = (PcsWorkspace)form.Controls.OfType<WorkspaceTabs>().Single().SelectedTab.Controls[0];
            Assert.Equal("0016070", ((PcsClassicView)((TabControl)pcs.Controls[0]).TabPages[0].Controls[0]).SelectedCode);
            Desktop.View<FavoritesWorkspace>(form, "常用代碼");
            Confirm();
            Desktop.Press(view, "刪除");
            Assert.Equal(0, Desktop.Field<DataGridView>(view, "groups").Rows.Count);
        }
    }
}

/*
 * The first test runs the built program from a fresh copy under mono, waits for its window, and
 * checks that personal.db and journal_article.db were created. The other tests open MainForm on
 * fresh data and check the tab order and menu, code search with CC marks, both index views, the
 * neoplasm and drug tables, and the --word-worker conversion of RTF to HTML.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class LookupTests
{
    static DataTable Search(SearchView view, string text)
    {
        // The status is cleared first so that Pump cannot accept the previous search's text. Both
        // the 查到 and 顯示前 prefixes count as done.
        var status = Desktop.Field<Label>(view, "status");
        status.Text = "";
        Desktop.Type(Desktop.Field<TextBox>(view, "query"), text);
        Desktop.Pump(() => status.Text.StartsWith("查到") || status.Text.StartsWith("顯示前"));
        return (DataTable)Desktop.Field<DataGridView>(view, "grid").DataSource;
    }

    [Fact]
    public void StartCreatesDatabasesAndShowsTheMainWindow()
    {
        string folder = Desktop.CopyProgram();
        using (var program = Desktop.Run("", folder))
        {
            try
            {
                // Either the main title or 啟動失敗 ends the wait early, and the assertion then shows
                // the full window list.
                Assert.Contains("ICD-10 編碼工作台 · 編碼查詢版", Desktop.WaitForWindow("ICD-10 編碼工作台", "啟動失敗"));
                Assert.True(File.Exists(Path.Combine(folder, "personal.db")) && File.Exists(Path.Combine(folder, "journal_article.db")));
            }
            finally { program.Kill(); }
        }
        using (var form = Desktop.Open())
        {
            var tabs = form.Controls.OfType<WorkspaceTabs>().Single();
            Assert.Equal(new[] { "代碼與中英文", "診斷 Index", "外因 Index", "腫瘤表", "藥物與化學物質", "常用代碼", "PCS 查詢", "DRG 檢覈" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());
            var menu = form.MainMenuStrip;
            // No menu item for journals or data management is present, while the 腫瘤表 item switches
            // to its tab.
            Assert.DoesNotContain(menu.Items.Cast<ToolStripItem>(), item => item.Text.StartsWith("期刊") || item.Text.StartsWith("資料管理"));
            menu.Items.Cast<ToolStripItem>().Single(item => item.Text == "腫瘤表").PerformClick();
            Assert.Equal("腫瘤表", tabs.SelectedTab.Text);
        }
    }

    [Fact]
    public void CodeTabFindsCodesByKeywordAndShowsDetail()
    {
        using (var form = Desktop.Open())
        {
            var view = Desktop.View<SearchView>(form, "代碼與中英文");
            var rows = Search(view, "diabetes");
            Assert.Contains(rows.Rows.Cast<DataRow>(), r => (string)r["code"] == "E11.9");
            // E11.00 is marked in the "CC" column that CcMarker.Mark adds.
            Assert.Equal("CC", rows.Select("code='E11.00'")[0]["CC"]);
            Assert.Contains("第一型糖尿病", Desktop.Field<TextBox>(view, "detail").Text);
            Assert.Contains(Search(view, "結核").Rows.Cast<DataRow>(), r => (string)r["code"] == "A15.0");
            // No hits leave the grid empty and put the no-match text in the detail box.
            Assert.Equal(0, Search(view, "no such disease").Rows.Count);
            Assert.Equal("沒有符合的資料。", Desktop.Field<TextBox>(view, "detail").Text);
            // An empty query lists more than 50 codes.
            Assert.True(Search(view, "").Rows.Count > 50);
            view.VerifyView("E11.9");
        }
    }

    [Fact]
    public void DiagnosisIndexFindsEntriesFollowsSeeAndOffersChildCodes()
    {
        using (var form = Desktop.Open())
        {
            var view = Desktop.View<IndexView>(form, "診斷 Index");
            var status = Desktop.Field<Label>(view, "status");
            // Queries are only tried once the index has finished loading.
            Desktop.Pump(() => status.Text.StartsWith("已載入"));
            Desktop.Type(Desktop.Field<TextBox>(view, "query"), "glaucoma capsular");
            // The two matching entries sit under one main term.
            Assert.StartsWith("符合 2 筆／1 個主詞", status.Text);
            Desktop.Type(Desktop.Field<TextBox>(view, "query"), "nonexistent");
            Assert.StartsWith("符合 0 筆", status.Text);
            Desktop.Type(Desktop.Field<TextBox>(view, "query"), "pain");
            var tree = Desktop.Field<TreeView>(view, "tree");
            tree.SelectedNode = tree.Nodes[0];
            Desktop.Press(view, "複製");
            // Copying the first node of the "pain" result copies R52.
            Assert.StartsWith("已複製代碼 R52", status.Text);
            Assert.True(Desktop.Field<Button>(view, "referenceButton").Enabled);
            view.InvalidateCodes();
            Desktop.Press(view, "瀏覽 A–Z");
            Desktop.Pump(() => tree.Nodes.Count > 0);
            view.VerifyView("Diabetes");
            view.VerifySee();
        }
    }

    [Fact]
    public void ExternalIndexUsesTheClassicTree()
    {
        using (var form = Desktop.Open())
        {
            var view = Desktop.View<IndexView>(form, "外因 Index");
            view.VerifyView("Accident");
            // VerifySee returns the see-chain lines that are checked here.
            Assert.Contains("Accident, transport, aircraft => Accident (to) → transport (involving injury to) → aircraft (occupant)", view.VerifySee());
        }
    }

    [Fact]
    public void NeoplasmTableFindsTermsWithTheirIndexParent()
    {
        using (var form = Desktop.Open())
        {
            var view = Desktop.View<SearchView>(form, "腫瘤表");
            view.VerifyView("");
            var rows = Search(view, "intestine small");
            // The result lists the index parent row before its child term.
            Assert.Equal(new[] { "Intestine, intestinal", "small" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["NAME"]).ToArray());
            Assert.Equal(0, Search(view, "zzz").Rows.Count);
        }
    }

    [Fact]
    public void DrugTableFindsSubstancesAndCompleteChildCodes()
    {
        using (var form = Desktop.Open())
        {
            var view = Desktop.View<SearchView>(form, "藥物與化學物質");
            view.VerifyView("");
            Assert.Equal(new[] { "Alcohol", "ethyl", "methyl" }, Search(view, "alcohol").Rows.Cast<DataRow>().Select(r => (string)r["Substance"]).ToArray());
        }
    }

    [Fact]
    public void WordWorkerTurnsRtfIntoHtml()
    {
        string folder = Path.Combine(Path.GetTempPath(), "icd10-word-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string source = Path.Combine(folder, "clip.rtf"), target = Path.Combine(folder, "clip.html");
        File.WriteAllText(source, @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Code {\b E11.9} first\par}");
        // The worker runs from the test program folder with source, target and format "rtf". The
        // test expects exit code 0 and E11.9 in bold, as either b or strong.
        using (var worker = Desktop.Run("--word-worker \"" + source + "\" \"" + target + "\" rtf", Desktop.Program))
        {
            worker.WaitForExit();
            Assert.Equal(0, worker.ExitCode);
        }
        string html = File.ReadAllText(target, Encoding.UTF8);
        Assert.Matches("<(b|strong)>E11.9</(b|strong)>", html);
    }
}

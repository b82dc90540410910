/*
 * DrgTests drives the main window end to end: codes go from the code tab and the PCS tab into the
 * DRG cart, the calculation runs through DrgBridge, and closing the form ends the receiver
 * process. DrgRulesTests calls DrgView.Add, DrgView.Snapshot and DrgBridge.Validate directly on a
 * cart built without MainForm, and it checks the message each refusal carries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class DrgTests
{
    static string[][] Cart(DrgView drg)
    {
        // Each grid row gives its role label and its code from the first two cells.
        return Desktop.Field<DataGridView>(drg, "grid").Rows.Cast<DataGridViewRow>().Select(r => new[] { (string)r.Cells[0].Value, (string)r.Cells[1].Value }).ToArray();
    }

    [Fact]
    public void CartTakesCodesFromTheTabsAndStartsTheCalculationThroughTheBridge()
    {
        var form = Desktop.Open();
        try
        {
            var codes = Desktop.View<SearchView>(form, "代碼與中英文");
            var status = Desktop.Field<Label>(codes, "status");
            Desktop.Type(Desktop.Field<TextBox>(codes, "query"), "E11.9");
            // Waits until the status label reports a result before the add button is used.
            Desktop.Pump(() => status.Text.StartsWith("查到"));
            var add = Desktop.All<Button>(codes).Single(b => b.Text == "加入 DRG 檢覈");
            // A plain click adds this first code as the principal diagnosis.
            add.PerformClick();
            Desktop.Type(Desktop.Field<TextBox>(codes, "query"), "E11.00");
            Desktop.Pump(() => status.Text == "查到 1 筆。");
            // The button's context menu adds E11.00 explicitly as a secondary diagnosis.
            add.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "加入次診斷").PerformClick();
            var pcs = Desktop.View<PcsWorkspace>(form, "PCS 查詢");
            var classic = (PcsClassicView)((TabControl)pcs.Controls[0]).TabPages[0].Controls[0];
            Desktop.Pump(() => Desktop.Field<TreeView>(classic, "tree").Nodes.Count > 0);
            classic.SelectTerm("Balloon atrial septostomy (BAS)");
            Desktop.Press(classic, "加入 DRG 檢覈");
            // The DRG tab's title carries the cart count, here 3.
            var drg = Desktop.View<DrgView>(form, "DRG 檢覈（3）");
            Assert.Equal(new[] { new[] { "主診斷", "E11.9" }, new[] { "次診斷", "E11.00" }, new[] { "手術／處置", "02163Z7" } }, Cart(drg));
            Desktop.Field<Dictionary<string, TextBox>>(drg, "fields")["age"].Text = "67";
            Desktop.Press(drg, "開始試算");
            var result = Desktop.Field<TabPage>(drg, "resultPage");
            // Waits up to 40 seconds for the result page title and for the calculate button to be
            // enabled again.
            Desktop.Pump(() => result.Text == "試算結果" && Desktop.Field<Button>(drg, "calculate").Enabled, 40);
            Assert.False(Desktop.Field<Label>(drg, "loading").Visible);
            // The receiver's process is looked up before closing, since closing the form must make
            // it exit within 10 seconds.
            var receiver = Process.GetProcessById(DrgBridge.ReceiverId);
            form.Close();
            Assert.True(receiver.WaitForExit(10000));
        }
        finally { form.Dispose(); }
    }
}

public class DrgRulesTests
{
    /// <summary>
    /// Accepts any exception type and returns only its message.
    /// </summary>
    static string Refusal(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }

    static DrgView Cart()
    {
        Desktop.FreshData();
        var tabs = new TabControl();
        var page = new TabPage("DRG 檢覈");
        tabs.TabPages.Add(page);
        // FreshData first points AppData at a data copy; the cart itself needs only a TabControl
        // and a page.
        return new DrgView(tabs, page);
    }

    [Fact]
    public void AddKeepsOnePrincipalFirstAndRefusesDuplicatesAndUnknownRoles()
    {
        using (var drg = Cart())
        {
            // Trace: auto makes E11.9 the principal and E11.00 a secondary, and adding E11.9 again
            // is flagged as a duplicate. A PCS code goes to procedures whatever role is asked.
            // Moving E11.00 to principal is not a duplicate and leaves E11.9 as the only
            // secondary.
            Assert.Equal("principal", drg.Add("CM", "E11.9", "auto")["target"]);
            Assert.Equal("secondary", drg.Add("CM", "E11.00", "auto")["target"]);
            Assert.Equal(true, drg.Add("CM", "E11.9", "secondary")["duplicate"]);
            Assert.Equal("procedures", drg.Add("PCS", "0016070", "principal")["target"]);
            var moved = drg.Add("CM", "E11.00", "principal");
            Assert.Equal(false, moved["duplicate"]);
            Assert.Equal("E11.00", drg.Snapshot()["principal"]);
            Assert.Equal(new[] { "E11.9" }, (string[])drg.Snapshot()["secondary"]);
            Assert.Equal("診斷角色不正確。", Refusal(() => drg.Add("CM", "E10.9", "other")));
        }
    }

    [Fact]
    public void SnapshotNeedsAPrincipalAndNonNegativeWholeNumbers()
    {
        using (var drg = Cart())
        {
            // A procedure alone still gives no CM principal, so both calls are refused.
            Assert.Equal("請先加入至少一筆完整 CM 主診斷。", Refusal(() => drg.Snapshot()));
            drg.Add("PCS", "0016070", "auto");
            Assert.Equal("請先加入至少一筆完整 CM 主診斷。", Refusal(() => drg.Snapshot()));
            drg.Add("CM", "E11.9", "auto");
            var fields = Desktop.Field<Dictionary<string, TextBox>>(drg, "fields");
            // discharge is not checked as a number and comes back as "A1". Weight is checked: "-5"
            // is refused, while " 3200 " is accepted and trimmed.
            fields["discharge"].Text = "A1";
            fields["birth_weight_g"].Text = "-5";
            Assert.Equal("年齡、日齡與體重請填非負整數。", Refusal(() => drg.Snapshot()));
            fields["birth_weight_g"].Text = " 3200 ";
            var snapshot = drg.Snapshot();
            Assert.Equal("3200", snapshot["birth_weight_g"]);
            Assert.Equal("A1", snapshot["discharge"]);
            Assert.Equal("", snapshot["sex"]);
            Assert.Null(snapshot["died"]);
            Assert.Equal(new[] { "0016070" }, (string[])snapshot["procedures"]);
        }
    }

    [Fact]
    public void BridgeValidatesCompleteCmAndSevenCharacterPcsCodes()
    {
        Desktop.FreshData();
        // CM input is trimmed and uppercased. E11 and Z99.99 are both refused as incomplete, and
        // 0016079 is refused despite having seven characters.
        Assert.Equal("E11.9", DrgBridge.Validate("CM", " e11.9 "));
        Assert.Equal("請先選取完整 CM 代碼，再加入 DRG 檢覈。", Refusal(() => DrgBridge.Validate("CM", "E11")));
        Assert.Equal("請先選取完整 CM 代碼，再加入 DRG 檢覈。", Refusal(() => DrgBridge.Validate("CM", "Z99.99")));
        Assert.Equal("0016070", DrgBridge.Validate("PCS", "0016070"));
        Assert.Equal("請先選取完整七碼 PCS，再加入 DRG 檢覈。", Refusal(() => DrgBridge.Validate("PCS", "0016")));
        Assert.Equal("請先選取完整七碼 PCS，再加入 DRG 檢覈。", Refusal(() => DrgBridge.Validate("PCS", "0016079")));
        Assert.Equal("代碼類型不正確。", Refusal(() => DrgBridge.Validate("ICD9", "54.91")));
    }
}

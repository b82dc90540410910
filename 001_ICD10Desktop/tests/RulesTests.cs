using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class RulesTests
{
    static string[] Codes(DataTable rows) { return rows.Rows.Cast<DataRow>().Select(r => (string)r["code"]).ToArray(); }

    [Fact]
    public void CodeSearchTakesDotlessPrefixesAndLiteralText()
    {
        Desktop.FreshData();
        var spec = MainForm.Specs[0];
        Assert.Equal(new[] { "E11.9" }, Codes(spec.Find("e119", true)));
        Assert.Equal(new[] { "E11.0", "E11.00", "E11.01" }, Codes(spec.Find("E110", true)));
        Assert.Empty(Codes(spec.Find("' OR 1=1 --", false)));
        Assert.Empty(Codes(spec.Find("E11%", false)));
        Assert.Empty(Codes(spec.Find("E1_.9", false)));
    }

    [Fact]
    public void DescribeAddsNotesOnlyInFullAndNamesUnknownCodes()
    {
        Desktop.FreshData();
        string brief = MainForm.Describe("E11", false), full = MainForm.Describe("E11", true);
        Assert.Contains("不完整代碼", brief);
        Assert.Contains("排除註記一：\r\ndiabetes mellitus due to underlying condition (E08.-)", brief);
        Assert.DoesNotContain("Z79.4", brief);
        Assert.Contains("補充註記 1：\r\nUse additional code to identify control using: insulin (Z79.4)", full);
        Assert.Contains("代碼 H40.14- 不在 ICD-10-CM 代碼表中", MainForm.Describe("H40.14-", true));
    }

    [Fact]
    public void StartFailureIsShownWhenTheCodeDatabaseIsMissing()
    {
        string folder = Desktop.CopyProgram("ICD10_CM.db");
        using (var program = Desktop.Run("", folder))
        {
            try { Assert.Contains("啟動失敗", Desktop.WaitForWindow("ICD-10 編碼工作台", "啟動失敗")); }
            finally { program.Kill(); }
        }
    }

    [Fact]
    public void WordWorkerKeepsOnlyTheHtmlFragment()
    {
        string folder = Desktop.FreshData(), source = Path.Combine(folder, "clip.txt"), target = Path.Combine(folder, "clip.html");
        File.WriteAllText(source, "Version:0.9\r\nStartHTML:0\r\n<html><body><!--StartFragment--><p>糖尿病 <b>E11.9</b></p><!--EndFragment--></body></html>", Encoding.UTF8);
        WordBridge.Worker(source, target, false);
        Assert.Equal("<p>糖尿病 <b>E11.9</b></p>", File.ReadAllText(target, Encoding.UTF8));
    }
}

/*
 * xUnit tests that pin down the workbench's user-visible rules: code search, code descriptions,
 * the startup failure screen, the clipboard-to-HTML worker, the fallback hint in the HTML host,
 * and the CM and PCS favourite stores. Every test except the startup one first calls
 * Desktop.FreshData. The Word worker test also uses that call's return value as its working
 * folder. Assertions compare exact messages, code arrays and their order, so any change to the
 * program's wording or ordering breaks these tests.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Keeps the table's row order, so the assertions check both which codes come back and in what
    /// sequence.
    /// </summary>
    static string[] Codes(DataTable rows) { return rows.Rows.Cast<DataRow>().Select(r => (string)r["code"]).ToArray(); }

    [Fact]
    public void CodeSearchTakesDotlessPrefixesAndLiteralText()
    {
        Desktop.FreshData();
        var spec = MainForm.Specs[0];
        // With true, lowercase dotless input is matched against dotted codes as a prefix: "E110"
        // returns E11.0 followed by its children E11.00 and E11.01.
        Assert.Equal(new[] { "E11.9" }, Codes(spec.Find("e119", true)));
        Assert.Equal(new[] { "E11.0", "E11.00", "E11.01" }, Codes(spec.Find("E110", true)));
        // With false, quote-and-comment text and the % and _ characters must match nothing, so
        // they are treated as literal text rather than as query syntax or wildcards.
        Assert.Empty(Codes(spec.Find("' OR 1=1 --", false)));
        Assert.Empty(Codes(spec.Find("E11%", false)));
        Assert.Empty(Codes(spec.Find("E1_.9", false)));
    }

    [Fact]
    public void DescribeAddsNotesOnlyInFullAndNamesUnknownCodes()
    {
        Desktop.FreshData();
        // The same code is described in brief and full mode. The Z79.4 supplementary note may
        // appear only in full, while the exclusion note appears in both. The \r\n breaks are part
        // of the expected text.
        string brief = MainForm.Describe("E11", false), full = MainForm.Describe("E11", true);
        Assert.Contains("不完整代碼", brief);
        Assert.Contains("排除註記一：\r\ndiabetes mellitus due to underlying condition (E08.-)", brief);
        Assert.DoesNotContain("Z79.4", brief);
        Assert.Contains("補充註記 1：\r\nUse additional code to identify control using: insulin (Z79.4)", full);
        // A code that is not in the table produces a message naming that code rather than an
        // exception.
        Assert.Contains("代碼 H40.14- 不在 ICD-10-CM 代碼表中", MainForm.Describe("H40.14-", true));
    }

    [Fact]
    public void StartFailureIsShownWhenTheCodeDatabaseIsMissing()
    {
        string folder = Desktop.CopyProgram("ICD10_CM.db");
        using (var program = Desktop.Run("", folder))
        {
            // The finally block kills the process so that a failed assertion does not leave the
            // program running.
            try { Assert.Contains("啟動失敗", Desktop.WaitForWindow("ICD-10 編碼工作台", "啟動失敗")); }
            finally { program.Kill(); }
        }
    }

    [Fact]
    public void WordWorkerKeepsOnlyTheHtmlFragment()
    {
        string folder = Desktop.FreshData(), source = Path.Combine(folder, "clip.txt"), target = Path.Combine(folder, "clip.html");
        // The header lines imitate the clipboard HTML format. The worker must write only the
        // markup between the StartFragment and EndFragment markers, as UTF-8, so the Chinese text
        // survives.
        File.WriteAllText(source, "Version:0.9\r\nStartHTML:0\r\n<html><body><!--StartFragment--><p>糖尿病 <b>E11.9</b></p><!--EndFragment--></body></html>", Encoding.UTF8);
        WordBridge.Worker(source, target, false);
        Assert.Equal("<p>糖尿病 <b>E11.9</b></p>", File.ReadAllText(target, Encoding.UTF8));
    }

    [Fact]
    public void HtmlHostShowsTheRuntimeHintWhenTheBrowserCannotStart()
    {
        Desktop.FreshData();
        using (var window = new Form { Size = new Size(700, 450) })
        {
            var host = new HtmlHost();
            window.Controls.Add(host);
            // OnLoad is not public, so it is invoked through reflection to start loading without
            // showing the window. The centre of the host must then hold a TextBox with the hint.
            host.GetType().GetMethod("OnLoad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(host, new object[] { EventArgs.Empty });
            Assert.True(host.Ready.IsFaulted);
            var hint = host.GetChildAtPoint(new Point(host.Width / 2, host.Height / 2)) as TextBox;
            Assert.Contains("無法載入 HTML 編輯器", hint?.Text);
        }
    }
}

public class FavouriteRulesTests
{
    /// <summary>
    /// Returns the message of whatever exception the action throws. ThrowsAny fails the test if
    /// nothing is thrown.
    /// </summary>
    static string Refusal(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }

    [Fact]
    public void PcsFavouriteCodesMustBeCompleteKnownAndAreKeptOnceInOrder()
    {
        Desktop.FreshData();
        // Full-width comma, full-width semicolon and newline all act as separators. Input is
        // upper-cased, and a repeated code keeps only its first position.
        Assert.Equal(new[] { "02163Z7", "0016070" }, PcsFavoritesStore.CheckCodes(" 02163z7，0016070；02163Z7\n"));
        Assert.Equal("術式至少需要一筆完整 PCS 代碼。", Refusal(() => PcsFavoritesStore.CheckCodes(" ,; ")));
        // One incomplete entry rejects the whole list. 0016079 has seven characters but is not a
        // code in the database.
        Assert.Equal("不是目前 PCS 資料庫中的完整七碼：0016", Refusal(() => PcsFavoritesStore.CheckCodes("0016070 0016")));
        Assert.Equal("不是目前 PCS 資料庫中的完整七碼：0016079", Refusal(() => PcsFavoritesStore.CheckCodes("0016079")));
    }

    [Fact]
    public void PcsFavouriteSetsRefuseBlankTitlesDuplicatesAndStaleEdits()
    {
        Desktop.FreshData();
        // A blank department falls back to 未分類, and the title is trimmed.
        long id = PcsFavoritesStore.Save(null, " ", " 腦室分流 ", "0016070", "");
        DataRow saved = PcsFavoritesStore.Read(id);
        Assert.Equal("未分類", saved["department"]);
        Assert.Equal("請輸入項目或術式名稱。", Refusal(() => PcsFavoritesStore.Save(null, "", " ", "0016070", "")));
        Assert.Equal("同科別已有此術式名稱；可選擇加入現有術式。", Refusal(() => PcsFavoritesStore.Save(null, "未分類", "腦室分流", "00160J6", "")));
        // Passing the previously read row edits that record. Saving again with the same row is
        // then refused as stale.
        PcsFavoritesStore.Save(saved, "神經外科", "腦室分流", "00160J6 0016070", "V-P");
        Assert.Equal(new[] { "00160J6", "0016070" }, PcsFavoritesStore.Codes(id));
        Assert.Equal("術式已被其他視窗修改，請重新載入。", Refusal(() => PcsFavoritesStore.Save(saved, "神經外科", "腦室分流", "0016070", "")));
        // The filter is case-insensitive and matches the note text and the codes. After the move,
        // 未分類 holds nothing.
        Assert.Equal(1, PcsFavoritesStore.List("神經外科", "v-p 00160j6").Rows.Count);
        Assert.Equal(0, PcsFavoritesStore.List("未分類", "").Rows.Count);
    }

    [Fact]
    public void CmFavouritesRefuseUnknownIncompleteDuplicateAndDepartmentlessCodes()
    {
        Desktop.FreshData();
        // " e119 " is trimmed, upper-cased and dotted to E11.9 before it is stored.
        Assert.Equal("E11.9", PersonalStore.Read("favorites", PersonalStore.SaveFavorite(null, "內分泌科", " e119 ", ""))["code"]);
        Assert.Equal("不存在的 ICD 代碼：E11.99", Refusal(() => PersonalStore.SaveFavorite(null, "內分泌科", "E1199", "")));
        Assert.Equal("請先選擇完整子碼。", Refusal(() => PersonalStore.SaveFavorite(null, "內分泌科", "E11", "")));
        Assert.Equal("請輸入科別。", Refusal(() => PersonalStore.SaveFavorite(null, " ", "E11.65", "")));
        Assert.Equal("同科別已有此代碼。", Refusal(() => PersonalStore.SaveFavorite(null, "內分泌科", "E11.9", "")));
        // The same code is accepted under a different department; only a duplicate within one
        // department is refused.
        PersonalStore.SaveFavorite(null, "家醫科", "E11.9", "");
    }

    [Fact]
    public void PcsOptionsOfferOnlyValuesThatLeadToCodes()
    {
        Desktop.FreshData();
        // Options(position, prefix) offers only values at that position that continue the prefix
        // to an existing code, each as value plus label.
        Assert.Equal(new[] { "0 Coronary Artery, One Artery", "6 Atrium, Right" }, PcsStore.Options(3, "021").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
        Assert.Equal(new[] { "0 Open", "3 Percutaneous" }, PcsStore.Options(4, "0216").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
        Assert.Equal(new[] { "0 Nasopharynx", "6 Peritoneal Cavity" }, PcsStore.Options(6, "00160J").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray());
    }
}

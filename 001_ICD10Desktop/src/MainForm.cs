/*
 * Builds the main window as a row of tab pages: three table searches and two index views, then
 * favorites, PCS lookup and DRG check, plus journal, notes and code maintenance tabs only when the
 * edition allows them. Every search and index view gets the same callback, which shows Describe's
 * full text for a code in a message box. Describe reads one ICD10_desc row and labels its fields
 * through Caption. The DRG view is registered with DrgBridge here, and the bridge is stopped when
 * the form closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

internal class MainForm : Form
{
    /// <summary>
    /// The constructor reads these entries by position: 0, 3 and 4 feed SearchViews, while 1 and 2
    /// only supply titles for the index tabs. Reordering them changes which tab shows which table.
    /// </summary>
    public static SearchSpec[] Specs = new[] {
        new SearchSpec("代碼與中英文", "ICD10_desc", "[code],[chtdesc],[engdesc],[Flag],[CC_MCC]", "[code]", "code", "engdesc", "chtdesc"),
        new SearchSpec("診斷 Index", "ICD10_idx", "[Serial],[ParentID],[Level],[Name],[ICDCode],[Memo]", "[Serial]", "Name", "ICDCode", "Memo"),
        new SearchSpec("外因 Index", "ICD10_eidx", "[Serial],[ParentID],[Level],[Name],[ICDCode],[Memo]", "[Serial]", "Name", "ICDCode", "Memo"),
        new SearchSpec("腫瘤表", "ICD10_neo", "*", "[Pkey]", "NAME", "parentname"),
        new SearchSpec("藥物與化學物質", "ICD10_drug", "*", "[Pkey]", "Substance", "parentname")
    };

    /// <summary>
    /// Maps database column names to display labels. The lookup is case-sensitive, which is why
    /// "Name" and "NAME" get separate labels.
    /// </summary>
    static readonly Dictionary<string, string> captions = new Dictionary<string, string> {
        { "code", "代碼" }, { "engdesc", "英文說明" }, { "chtdesc", "中文說明" }, { "Flag", "完整代碼" }, { "CC_MCC", "CC／MCC" },
        { "NewID", "新編號" }, { "Includes", "包含" }, { "Excludes1", "排除註記一" }, { "Excludes2", "排除註記二" }, { "CC", "附表7.1.4 CC" },
        { "Name", "索引詞" }, { "ICDCode", "代碼" }, { "Memo", "備註" }, { "Serial", "序號" }, { "ParentID", "上層序號" }, { "Level", "層級" },
        { "NAME", "腫瘤部位" }, { "Substance", "藥物與化學物質" }, { "parentname", "上層主詞" }, { "Pkey", "序號" },
        { "Malignant_Primary", "惡性原發" }, { "Malignant_Secondary", "惡性續發" }, { "Malignant_Ca in situ", "原位癌" },
        { "Benign", "良性" }, { "Uncertain_Behavior", "性態未明" }, { "Unspecified", "未特定性態" },
        { "unintentional", "意外中毒" }, { "self-harm", "蓄意自傷中毒" }, { "Assault", "加害中毒" },
        { "Undetermined", "意圖未明中毒" }, { "effect", "不良反應" }, { "Underdosing", "劑量不足" }
    };

    readonly WorkspaceTabs tabs = new WorkspaceTabs();
    readonly TabPage pcsPage;
    readonly PcsWorkspace pcs = new PcsWorkspace();

    public MainForm()
    {
        Text = "ICD-10 編碼工作台 · " + ProductEdition.Title;
        Size = new Size(1320, 860);
        MinimumSize = new Size(1000, 640);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Background;
        // Shared by all search and index views. It passes full=true, so the dialog also lists the
        // non-blank other1–other20 notes.
        Action<string> open = code => MessageBox.Show(this, Describe(code, true), "代碼 " + code);
        // The two index views are kept in locals so that the maintenance tab's callback can call
        // InvalidateCodes on both after code data is edited.
        var diagnosis = new IndexView("ICD10_idx", open);
        var external = new IndexView("ICD10_eidx", open);
        Add(Specs[0].Title, new SearchView(Specs[0], open));
        Add(Specs[1].Title, diagnosis);
        Add(Specs[2].Title, external);
        Add(Specs[3].Title, new SearchView(Specs[3], open));
        Add(Specs[4].Title, new SearchView(Specs[4], open));
        Add("常用代碼", new FavoritesWorkspace());
        pcsPage = Add("PCS 查詢", pcs);
        // Built by hand instead of through Add because DrgView takes both the tab control and its
        // own page. This page gets no themed BackColor.
        var drgPage = new TabPage("DRG 檢覈");
        var drg = new DrgView(tabs, drgPage);
        drgPage.Controls.Add(drg);
        tabs.TabPages.Add(drgPage);
        DrgBridge.Register(drg);
        if (ProductEdition.Allows("journal")) Add("期刊查詢", new JournalView());
        if (ProductEdition.Allows("notes")) Add("筆記", new PersonalView(true));
        if (ProductEdition.Allows("maintenance")) Add("代碼資料維護", new CodeMaintenanceView(() => { diagnosis.InvalidateCodes(); external.InvalidateCodes(); }));
        var menu = new MenuStrip();
        Controls.Add(tabs);
        Controls.Add(ProductCredit.Footer());
        Controls.Add(menu);
        Controls.Add(UiTheme.Header());
        UiTheme.ConfigureShell(this, tabs, menu);
        FormClosing += delegate { DrgBridge.Stop(); };
    }

    /// <summary>
    /// Wraps a view in a themed page and appends it to the tabs. The page is returned so callers
    /// such as the PCS tab can hold onto it and select it later.
    /// </summary>
    TabPage Add(string title, Control view)
    {
        var page = new TabPage(title) { BackColor = UiTheme.Background };
        page.Controls.Add(view);
        tabs.TabPages.Add(page);
        return page;
    }

    public void OpenPcsCode(string code)
    {
        tabs.SelectedTab = pcsPage;
        pcs.SelectCode(code);
    }

    /// <summary>
    /// Checks the fixed table first. Any column starting with "other", in any case, becomes a
    /// supplementary-note label with the rest of its name kept, so "other12" becomes "補充註記 12".
    /// Every other column falls back to its raw name.
    /// </summary>
    public static string Caption(string column)
    {
        string caption;
        if (captions.TryGetValue(column, out caption)) return caption;
        if (column.StartsWith("other", StringComparison.OrdinalIgnoreCase)) return "補充註記 " + column.Substring(5);
        return column;
    }

    public static string Describe(string code, bool full)
    {
        // Only the first matching row is used.
        DataTable rows = Program.Query("SELECT * FROM ICD10_desc WHERE [code]=?", code);
        // A missing code yields an explanatory line instead of an exception.
        if (rows.Rows.Count == 0) return "代碼 " + code + " 不在 ICD-10-CM 代碼表中，請選擇完整子碼。\r\n";
        DataRow row = rows.Rows[0];
        var text = new StringBuilder();
        text.AppendLine(Caption("code") + "：" + row["code"]);
        text.AppendLine(Caption("engdesc") + "：" + row["engdesc"]);
        text.AppendLine(Caption("chtdesc") + "：" + row["chtdesc"]);
        // A null Flag counts the same as false and reports an incomplete code.
        text.AppendLine(row["Flag"] != DBNull.Value && Convert.ToBoolean(row["Flag"]) ? "完整代碼" : "不完整代碼（請選擇完整子碼）");
        // Values that are blank after trimming are skipped, and each value that remains is
        // preceded by an empty line.
        foreach (string column in new[] { "CC_MCC", "Includes", "Excludes1", "Excludes2" })
            if (AppData.S(row[column]).Trim().Length > 0) text.AppendLine("\r\n" + Caption(column) + "：\r\n" + row[column]);
        // Indexing other1 through other20 assumes the table has all twenty columns; otherwise the
        // DataRow indexer throws.
        if (full)
            for (int i = 1; i <= 20; i++)
                if (AppData.S(row["other" + i]).Trim().Length > 0) text.AppendLine("\r\n" + Caption("other" + i) + "：\r\n" + row["other" + i]);
        return text.ToString();
    }
}

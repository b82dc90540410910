/*
 * Provides a journal article browser and editor backed by a SQLite file beside the executable,
 * with search, paging, a detail pane and a modal edit form. Search copies the filter controls into
 * the active fields, and ShowPage passes that copy to JournalSql.Search for one page of rows plus
 * the match and total counts. Changing the grid selection loads the full record by id into the
 * reading pane. The editor gathers its inputs into a string dictionary and hands it to a callback
 * from the view, which saves, resets the filters and moves to the saved row.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

class LegacyJournalView : UserControl
{
    /// <summary>
    /// Rows per page; the Next button, the page count and the row position after a save all divide
    /// or multiply by this value.
    /// </summary>
    const int PageSize = 100;
    /// <summary>
    /// Set only after JournalSql.Ensure succeeds; Search and EditArticle do nothing while it is
    /// false, so a failed load leaves the view inert.
    /// </summary>
    bool ready;
    int resultCount, totalCount;
    /// <summary>
    /// The active fields keep the filters of the last Search, so paging reuses them even after the
    /// user edits the controls without searching again.
    /// </summary>
    string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "journal_article.db"), activeYear, activeText = "";
    int activeQuarter;
    bool activeTitle;
    Button addArticle, editArticle;
    TextBox keywords;
    RichTextBox reading;
    ComboBox year, quarter, scope;
    DataGridView grid;
    Label status, pageInfo;
    Button previous, next;
    int page;
    public LegacyJournalView()
    {
        this.Dock = DockStyle.Fill;
        this.Padding = new Padding(12);
        var query = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 108, WrapContents = true };
        keywords = new TextBox { Width = 430 };
        scope = Choice(120, "全文", "僅標題");
        var go = new Button { Text = "查詢", Width = 80, Height = 30 };
        var clear = new Button { Text = "清除查詢", Width = 100, Height = 30 };
        query.Controls.AddRange(new Control[] { LabelFor("關鍵字"), keywords, scope, go, clear });
        query.SetFlowBreak(clear, true);
        year = Choice(100, "全部年份"); quarter = Choice(100, "全部季別", "第 1 季", "第 2 季", "第 3 季", "第 4 季");
        query.Controls.AddRange(new Control[] { LabelFor("年份"), year, LabelFor("季別"), quarter });
        query.SetFlowBreak(quarter, true);
        query.Controls.Add(new Label { AutoSize = true, Text = "用空格分隔關鍵字，全部符合才列出；可搜尋全文及代碼。空白查詢可瀏覽全部期刊。", ForeColor = Color.DimGray, Margin = new Padding(0, 8, 0, 0) });
        var split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(1100, 550), SplitterDistance = 475, SplitterWidth = 7 };
        grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false, AutoGenerateColumns = false, BackgroundColor = Color.White };
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "year", DataPropertyName = "year", HeaderText = "年份", Width = 55 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "quarter", DataPropertyName = "quarter", HeaderText = "季", Width = 35 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "page", DataPropertyName = "page", HeaderText = "頁碼", Width = 65 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "title", DataPropertyName = "title", HeaderText = "標題", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 180 });
        grid.RowTemplate.Height = 32;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(218, 232, 249);
        grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(246, 249, 252);
        reading = new JournalRichBox { Dock = DockStyle.Fill, DetectUrls = false, ReadOnly = true, WordWrap = true, ScrollBars = RichTextBoxScrollBars.Vertical, BackColor = Color.White, Font = new Font("Microsoft JhengHei UI", 11) };
        split.Panel1.Controls.Add(grid); split.Panel2.Controls.Add(reading);
        var pager = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38 };
        previous = new Button{Text="上一頁",Width=80}; next = new Button{Text="下一頁",Width=80};
        pageInfo = new Label{AutoSize=true,Margin=new Padding(10,7,10,0)};
        var copy = new Button { Text = "複製本文", AutoSize = true };
        addArticle = new Button { Text = "新增期刊", AutoSize = true };
        editArticle = new Button { Text = "編輯選定文章", AutoSize = true, Enabled = false };
        pager.Controls.AddRange(new Control[] { previous, pageInfo, next, copy, addArticle, editArticle });
        addArticle.Click += delegate { EditArticle(null); };
        editArticle.Click += delegate { var edited = SelectedArticle(); if (edited != null) EditArticle(edited); };
        status = new Label { Dock = DockStyle.Bottom, Height = 28, ForeColor = Color.DimGray };
        // WinForms docks controls in reverse order of addition, so query takes the top, status the
        // bottom edge, pager sits above status, and split fills what remains.
        this.Controls.Add(split); this.Controls.Add(pager); this.Controls.Add(status); this.Controls.Add(query);
        go.Click += delegate { Search(); };
        clear.Click += delegate { Clear(); };
        keywords.KeyDown += OnEnter;
        grid.SelectionChanged += delegate { ReadSelected(); };
        previous.Click += delegate { if (page > 0) { page--; ShowPage(); } };
        // Moves on only while a later row exists: with 250 matches on page 1, 200 < 250 allows
        // page 2, and on page 2, 300 < 250 stops.
        next.Click += delegate { if ((page + 1) * PageSize < resultCount) { page++; ShowPage(); } };
        copy.Click += delegate
        {
            if (reading.Text.Length > 0)
                try { Clipboard.SetText(reading.Text); }
                catch (System.Runtime.InteropServices.ExternalException) { MessageBox.Show("剪貼簿暫時忙碌，請再試一次。", "複製本文"); }
        };
        // The initial Search runs only after the database and the year list are ready; any
        // exception disables searching and editing and shows the message in the status bar.
        try { JournalSql.Ensure(dataPath); ready = true; RefreshYears(); Search(); }
        catch (Exception ex) { go.Enabled = false; addArticle.Enabled = false; editArticle.Enabled = false; status.Text = "期刊資料載入失敗：" + ex.Message; }
    }
    static Label LabelFor(string s) { return new Label { Text = s, AutoSize = true, Margin = new Padding(0, 6, 7, 0) }; }
    static ComboBox Choice(int width, params string[] values)
    {
        var c = new ComboBox { Width = width, DropDownStyle = ComboBoxStyle.DropDownList };
        c.Items.AddRange(values); c.SelectedIndex = 0; return c;
    }
    static string TextOf(DataRow row, string key) { return Convert.ToString(row[key]); }
    /// <summary>
    /// Collapses each run of whitespace into one space and trims the ends, so "  a \t b " becomes
    /// "a b".
    /// </summary>
    static string Normalize(string text) { return Regex.Replace(text, @"\s+", " ").Trim(); }
    /// <summary>
    /// Suppressing the key press stops the text box from beeping on Enter.
    /// </summary>
    void OnEnter(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } }
    void RefreshYears()
    {
        year.Items.Clear(); year.Items.Add("全部年份");
        // The year choices come from column 0 of whatever JournalSql.Years returns, after the
        // fixed all-years entry at index 0.
        foreach (DataRow row in JournalSql.Years(dataPath).Rows) year.Items.Add(Convert.ToString(row[0]));
        year.SelectedIndex = 0;
    }
    void Search()
    {
        if (!ready) return;
        activeText = keywords.Text;
        // Index 0 is the all-years entry, which becomes null; activeQuarter keeps the raw index,
        // so 0 means every quarter and 1 to 4 a single quarter.
        activeYear = year.SelectedIndex > 0 ? Convert.ToString(year.SelectedItem) : null;
        activeQuarter = quarter.SelectedIndex;
        activeTitle = scope.SelectedIndex == 1;
        page = 0; ShowPage();
    }
    void Clear()
    {
        keywords.Clear(); year.SelectedIndex = 0; quarter.SelectedIndex = 0; scope.SelectedIndex = 0;
        activeText = ""; activeYear = null; activeQuarter = 0; activeTitle = false;
        // Only resets the view and runs no query; the grid stays empty until the next Search.
        resultCount = 0; page = 0; grid.DataSource = null; reading.Clear(); editArticle.Enabled = false;
        previous.Enabled = false; next.Enabled = false; pageInfo.Text = "0 / 0";
        status.Text = "已清除。輸入關鍵字，或按查詢瀏覽全部期刊。"; keywords.Focus();
    }
    void ShowPage()
    {
        try
        {
            // resultCount and totalCount are written through out parameters, and the paging
            // buttons and labels below read them.
            DataTable t = JournalSql.Search(dataPath,activeText, activeYear, activeQuarter,activeTitle, page, PageSize,out resultCount,out totalCount);
            grid.DataSource = t;
            previous.Enabled = page>0; next.Enabled=(page+1)*PageSize<resultCount;
            // Page count is ceiling division: 250 matches give (250 + 99) / 100 = 3, shown as "1 /
            // 3" on the first page; no matches show "0 / 0".
            pageInfo.Text=(resultCount==0?0:page+1)+" / "+((resultCount+PageSize-1)/PageSize);
            status.Text = "SQLite · 共 "+totalCount+" 篇；符合 "+resultCount+" 篇，每頁 "+PageSize+" 篇。";
            ReadSelected();
        }
        catch (System.Exception ex) { MessageBox.Show(ex.Message, "期刊查詢失敗"); }
    }
    /// <summary>
    /// Builds a plain-text view of one article: the header lines, then a labelled block for each
    /// non-blank question, answer and full-text field.
    /// </summary>
    static string FormatArticle(DataRow r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(TextOf(r, "title")); sb.AppendLine();
        sb.AppendLine(TextOf(r, "year")+" 年 · 第 "+TextOf(r, "quarter")+" 季 · 頁碼 "+TextOf(r, "page"));
        sb.AppendLine("期別："+TextOf(r, "issue_id"));
        if (TextOf(r, "toc_section").Length > 0) sb.AppendLine("章節："+TextOf(r, "toc_section"));
        sb.AppendLine("文章編號："+TextOf(r, "master_article_id"));
        foreach (string key in new[] { "question", "answer", "article" })
        {
            string content = TextOf(r, key);
            // Converting CRLF to LF and then every LF to CRLF makes mixed line endings uniform
            // without doubling existing CRLF pairs.
            if (!String.IsNullOrWhiteSpace(content)) sb.AppendLine("\r\n【"+(key=="question"?"問題":key=="answer"?"回答":"文章全文")+"】\r\n"+content.Replace("\r\n","\n").Replace("\n","\r\n"));
        }
        return sb.ToString();
    }
    void ReadSelected()
    {
        // The grid shows only four columns, but the bound DataRowView still carries the id column,
        // which is used to read the full record.
        DataRowView view = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as DataRowView;
        editArticle.Enabled = view != null;
        // After rendering, the caret is put at the start and scrolled to, so each article opens at
        // its top.
        try { if (view == null) reading.Clear(); else JournalRich.Render(reading, JournalSql.Read(dataPath, TextOf(view.Row, "id"))); reading.SelectionStart = 0; reading.SelectionLength = 0; reading.ScrollToCaret(); }
        catch (Exception e) { reading.Text = e.Message; editArticle.Enabled = false; }
    }
    DataRow SelectedArticle()
    {
        DataRowView view = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as DataRowView;
        // Reads a fresh copy by id instead of handing out the grid row, so the editor gets every
        // stored column.
        return view == null ? null : JournalSql.Read(dataPath, TextOf(view.Row, "id"));
    }
    void EditArticle(DataRow row)
    {
        if (!ready) return;
        // The callback returns true to let the editor close and false to keep it open after a save
        // error is shown.
        using (var editor = new LegacyJournalEditor(row, delegate(System.Collections.Generic.Dictionary<string,string> fields) {
            try {
                string id = JournalSql.Save(dataPath, row, fields); RefreshYears(); Clear();
                // Clear removes the filters, so ShowPage lists all articles; the saved row's
                // position is split into a page and a row, e.g. 237 gives page 2, row 37.
                int position = JournalSql.Position(dataPath, id); page = position / PageSize; ShowPage();
                if (grid.Rows.Count > position % PageSize)
                    grid.CurrentCell = grid.Rows[position % PageSize].Cells["title"];
                status.Text = "已儲存至 SQLite；已保留歷史修訂及每日備份。"; return true;
            } catch (System.Exception e) { MessageBox.Show(e.Message, "無法儲存期刊", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        })) editor.ShowDialog(this);
    }
    /// <summary>
    /// Self-check run: default paging, an AND search on two partial keywords that must fill the
    /// reading pane, and Clear; it throws on the first failed check and ends by showing that search
    /// again.
    /// </summary>
    public string Verify()
    {
        if (!ready) throw new Exception("SQLite not ready");
        Search(); if (totalCount < 1 || grid.Rows.Count > PageSize) throw new Exception("Paging failed");
        keywords.Text = "diab insulin"; Search();
        if (resultCount == 0 || reading.Text.Length == 0) throw new Exception("Partial AND failed");
        Clear(); if (grid.Rows.Count != 0 || reading.Text != "") throw new Exception("Clear failed");
        keywords.Text = "diab insulin"; Search();
        return "PASS: SQLite SQL paging, partial keywords AND, article detail, clear and integrated UI.";
    }
}
static class JournalStorage
{
    /// <summary>
    /// Returns the SHA-256 of the file's bytes as Base64, always 44 characters for the 32-byte
    /// hash.
    /// </summary>
    public static string Fingerprint(string path)
    { using (var sha = System.Security.Cryptography.SHA256.Create()) using (var stream = File.OpenRead(path)) return Convert.ToBase64String(sha.ComputeHash(stream)); }
}
class LegacyJournalEditor : Form
{
    /// <summary>
    /// Single-line inputs keyed by column name; Box registers each one here, and submit copies
    /// every entry into the saved fields.
    /// </summary>
    System.Collections.Generic.Dictionary<string,TextBox> boxes = new System.Collections.Generic.Dictionary<string,TextBox>();
    System.Collections.Generic.Dictionary<string,RichTextBox> rich = new System.Collections.Generic.Dictionary<string,RichTextBox>();
    NumericUpDown year; ComboBox quarter; Func<System.Collections.Generic.Dictionary<string,string>,bool> save;
    public LegacyJournalEditor(DataRow row, Func<System.Collections.Generic.Dictionary<string,string>,bool> onSave)
    {
        save = onSave;
        Text = row == null ? "新增期刊文章" : "編輯期刊文章"; Size = new Size(900, 740); MinimumSize = new Size(740,620);
        StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft JhengHei UI",10); Padding=new Padding(14);
        var form = new TableLayoutPanel { Dock=DockStyle.Top,Height=192,ColumnCount=4,RowCount=4};
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,75)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,75)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        for(int i=0;i<4;i++) form.RowStyles.Add(new RowStyle(SizeType.Absolute,43));
        var title = Box("title",row); title.MaxLength=255; form.Controls.Add(Label("標題 *"),0,0); form.Controls.Add(title,1,0); form.SetColumnSpan(title,3);
        // A stored year outside 1900 to 2100 makes the NumericUpDown Value assignment throw, so
        // such a row cannot open in the editor.
        year = new NumericUpDown{ Minimum=1900,Maximum=2100,Value=row == null ? DateTime.Now.Year : int.Parse(Convert.ToString(row["year"])),Dock=DockStyle.Fill};
        quarter = new ComboBox{ Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList }; quarter.Items.AddRange(new object[]{"第 1 季","第 2 季","第 3 季","第 4 季"});
        // A new article defaults to the current quarter: May gives (5 - 1) / 3 = 1, which selects
        // the second quarter.
        quarter.SelectedIndex = row == null ? (DateTime.Now.Month-1)/3 : int.Parse(Convert.ToString(row["quarter"]))-1;
        form.Controls.Add(Label("年份 *"),0,1); form.Controls.Add(year,1,1); form.Controls.Add(Label("季別 *"),2,1); form.Controls.Add(quarter,3,1);
        form.Controls.Add(Label("期別"),0,2); form.Controls.Add(Box("issue_id",row),1,2); form.Controls.Add(Label("頁碼"),2,2); form.Controls.Add(Box("page",row),3,2);
        form.Controls.Add(Label("章節"),0,3); var toc=Box("toc_section",row); form.Controls.Add(toc,1,3); form.SetColumnSpan(toc,3);
        var tabs = new TabControl{Dock=DockStyle.Fill}; string[] keys={"question","answer","article"};
        foreach(string key in keys){
            var page = new TabPage(key=="question"?"問題":key=="answer"?"回答":"文章全文");
            var text = new JournalRichBox{Dock=DockStyle.Fill,AcceptsTab=true,HideSelection=false,DetectUrls=false,Font=new Font("Microsoft JhengHei UI",11)};
            JournalRich.Load(text,row,key); rich[key]=text; page.Controls.Add(text); page.Controls.Add(JournalRich.Toolbar(text)); tabs.TabPages.Add(page);
        }
        var bottom = new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=44,FlowDirection=FlowDirection.RightToLeft}; var cancel=new Button{Text="取消",Width=100,Height=32,DialogResult=DialogResult.Cancel}; var submit=new Button{Text="儲存",Width=100,Height=32}; bottom.Controls.AddRange(new Control[]{cancel,submit});
        Controls.Add(tabs); Controls.Add(bottom); Controls.Add(form); CancelButton=cancel;
        // Snapshot of each tab's RTF right after loading, used on submit to tell untouched tabs
        // from edited ones.
        var baseline=rich.ToDictionary(x=>x.Key,x=>x.Value.Rtf);
        KeyPreview=true;
        KeyDown+=delegate(object sender,KeyEventArgs e){ if(e.Control&&e.KeyCode==Keys.S){e.SuppressKeyPress=true;submit.PerformClick();} };
        // For an existing row whose tab RTF is unchanged, the stored text is kept, and so is the
        // stored _rtf value when that column exists, so loading and re-reading the RTF does not
        // alter untouched content; new or edited tabs save the box text and RTF.
        submit.Click+=delegate{ var fields=boxes.ToDictionary(x=>x.Key,x=>x.Value.Text); foreach(var pair in rich){fields[pair.Key]=pair.Value.Text;fields[pair.Key+"_rtf"]=row!=null&&pair.Value.Rtf==baseline[pair.Key]&&row.Table.Columns.Contains(pair.Key+"_rtf")?AppData.S(row[pair.Key+"_rtf"]):pair.Value.Rtf;if(row!=null&&pair.Value.Rtf==baseline[pair.Key])fields[pair.Key]=AppData.S(row[pair.Key]);}
            fields["year"]=((int)year.Value).ToString(); fields["quarter"]=(quarter.SelectedIndex+1).ToString(); submit.Enabled=false;
            // Disabling submit blocks a second save during the callback; finally turns it back on,
            // so a failed save can be retried.
            try{if(save(fields)){DialogResult=DialogResult.OK;Close();}}finally{submit.Enabled=true;} };
    }
    static Label Label(string text){return new Label{Text=text,AutoSize=true,Margin=new Padding(0,7,0,0)};}
    TextBox Box(string key,DataRow row)
    { var box=new TextBox{Dock=DockStyle.Fill,Text=row==null?"":Convert.ToString(row[key])}; boxes[key]=box; return box; }
}

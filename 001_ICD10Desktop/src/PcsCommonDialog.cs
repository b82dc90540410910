/*
 * A modal dialog for browsing common PCS procedures and passing one chosen code back through the
 * callback given to the constructor. The first entry of the kind list reads CodesPcs_Hospital and
 * any other selection reads CodesPcs_Outpatient. The department and sub-department lists are
 * rebuilt from whichever table is active. Every filter change resets to the first page and reruns
 * Search, which pages through matches 100 rows at a time. Choosing a row first checks that the
 * code exists in PcsStore; only then does it call the callback and close the dialog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

internal class PcsCommonDialog : Form
{
    ComboBox kind = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    ComboBox department = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
    ComboBox sub = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
    TextBox query = new TextBox { Width = 300 };
    DataGridView grid = new DataGridView { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, MultiSelect=false,
RowHeadersVisible=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect,
AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
    Label status = new Label { AutoSize = true, Margin = new Padding(8) };
    Button previous = new Button { Text="上一頁", Width=75 }, next = new Button { Text="下一頁", Width=75 };
    Button choose = new Button { Text="帶入 PCS 選碼", AutoSize=true };
    /// <summary>
    /// page is the zero-based index of the 100-row page on display. total is the match count from
    /// the last Search, which sets the bounds for the paging buttons.
    /// </summary>
    int page, total;
    /// <summary>
    /// True only while FillDepartments repopulates the department list; Search returns at once
    /// while it is set.
    /// </summary>
    bool changing;
    Action<string> selected;

    /// <summary>
    /// SelectedIndex 0 picks the hospital table; any other value, including -1, picks the
    /// outpatient table.
    /// </summary>
    string Table { get { return kind.SelectedIndex == 0 ? "CodesPcs_Hospital" : "CodesPcs_Outpatient"; } }
    public PcsCommonDialog(Action<string> onSelect)
    {
        selected = onSelect;
        Text = "PCS 常見處置（原始住院／門診對應）";
        Size = new Size(1100, 700); MinimumSize = new Size(850, 500);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft JhengHei UI", 10);
        var bar = new FlowLayoutPanel { Dock=DockStyle.Top, Height=88, Padding=new Padding(8), WrapContents=true };
        kind.Items.AddRange(new object[]{"住院常見處置","門診常見處置"}); kind.SelectedIndex = 0;
        var search = new Button { Text="查詢", AutoSize=true };
        var clear = new Button { Text="清除", AutoSize=true };
        bar.Controls.AddRange(new Control[]{kind,department,sub,query,search,clear});
        var bottom = new FlowLayoutPanel { Dock=DockStyle.Bottom, Height=43, Padding=new Padding(6) };
        bottom.Controls.AddRange(new Control[]{previous,next,choose,status});
        Controls.Add(grid); Controls.Add(bottom); Controls.Add(bar);
        // Changing kind has to rebuild the department list, and through it the sub list, because
        // both are read from the newly active table.
        kind.SelectionChangeCommitted += (_,__) => { FillDepartments(); page=0; Search(); };
        department.SelectionChangeCommitted += (_,__) => { FillSub(); page=0; Search(); };
        sub.SelectionChangeCommitted += (_,__) => { page=0; Search(); };
        search.Click += (_,__) => { page=0; Search(); };
        query.KeyDown += (_,e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress=true; page=0; Search(); } };
        clear.Click += (_,__) => { query.Clear(); FillDepartments(); page=0; Search(); };
        previous.Click += (_,__) => { if (page>0) { page--; Search(); } };
        // Example: with total 250, pages 0 to 2 exist; on page 2, (2+1)*100 = 300 is not below
        // 250, so the page does not advance.
        next.Click += (_,__) => { if ((page+1)*100 < total) { page++; Search(); } };
        choose.Click += (_,__) => {
            if (grid.CurrentRow == null) return;
            string code = AppData.S(((DataRowView)grid.CurrentRow.DataBoundItem)["code"]);
            // A code missing from the current PCS store only shows a message, and the dialog stays
            // open.
            if (PcsStore.Read(code) == null)
                MessageBox.Show(this,
                    "此常見處置的代碼未在目前 PCS 代碼表中找到："+code,
                    "PCS 原始資料");
            else { selected(code); Close(); }
        };
        // The lists are first filled on Load, so no query runs until the form is shown.
        Load += (_,__) => { FillDepartments(); Search(); };
    }
    /// <summary>
    /// Entry 0 is an all-departments placeholder, followed by the distinct non-null dept values of
    /// the active table in sorted order.
    /// </summary>
    void FillDepartments()
    {
        changing = true;
        department.Items.Clear(); department.Items.Add("全部科別");
        foreach (DataRow r in PcsStore.Query("SELECT DISTINCT dept FROM "+Table+" WHERE dept IS NOT NULL ORDER BY dept").Rows)
            department.Items.Add(AppData.S(r[0]));
        // changing is cleared before FillSub runs, so FillSub can rebuild the sub list for the
        // reset department selection.
        department.SelectedIndex=0; changing=false; FillSub();
    }
    void FillSub()
    {
        sub.Items.Clear(); sub.Items.Add("全部次專科");
        // An index of 0 or below means all departments, so sub-departments come from every row;
        // otherwise they come only from rows matching the selected department's text.
        DataTable rows = department.SelectedIndex <= 0
            ? PcsStore.Query("SELECT DISTINCT sub_dept FROM "+Table+" WHERE sub_dept IS NOT NULL ORDER BY sub_dept")
            : PcsStore.Query("SELECT DISTINCT sub_dept FROM "+Table+" WHERE dept=? AND sub_dept IS NOT NULL ORDER BY sub_dept", department.Text);
        foreach (DataRow r in rows.Rows) sub.Items.Add(AppData.S(r[0]));
        sub.SelectedIndex=0;
    }
    void Search()
    {
        if (changing) return;
        // Any query or conversion error is shown in the status label instead of being thrown.
        try {
            var p = new List<object>();
            // Starting with 1=1 lets each filter be appended uniformly as " AND ...".
            var clauses = new StringBuilder(" WHERE 1=1");
            if (department.SelectedIndex>0){ clauses.Append(" AND dept=?"); p.Add(department.Text); }
            if (sub.SelectedIndex>0){ clauses.Append(" AND sub_dept=?"); p.Add(sub.Text); }
            // Each column is wrapped in coalesce because concatenating a NULL yields NULL, which
            // would make a row with one empty column unmatchable.
            string fields = "coalesce(code,'')||' '||coalesce(dept,'')||' '||coalesce(sub_dept,'')||' '||coalesce(eng,'')";
            // Hospital rows also search the engdes column; outpatient rows search icd9 instead.
            fields += kind.SelectedIndex==0 ? "||' '||coalesce(engdes,'')" : "||' '||coalesce(icd9,'')";
            // Every whitespace-separated word must match somewhere in the joined text, so the
            // words are ANDed together. Each pattern comes from Program.Like, with backslash
            // declared as the escape character.
            foreach (string w in System.Text.RegularExpressions.Regex.Split(query.Text.Trim(),@"\s+"))
                if (w != "") { clauses.Append(" AND ("+fields+") LIKE ? ESCAPE '\\'"); p.Add(Program.Like(w)); }
            // The count reuses the clauses and parameters before the offset is appended, so the
            // two queries stay in step.
            total = Convert.ToInt32(PcsStore.Query("SELECT count(*) FROM "+Table+clauses, p.ToArray()).Rows[0][0]);
            // Example: page 2 gives offset 200, which returns matches 201 to 300.
            p.Add(page*100);
            grid.DataSource = PcsStore.Query("SELECT * FROM "+Table+clauses+" ORDER BY dept,sub_dept,code LIMIT 100 OFFSET ?", p.ToArray());
            foreach (DataGridViewColumn c in grid.Columns)
            {
                c.Visible = c.Name != "識別碼";
                // Headers are mapped by column name, and any column not matched falls to the final
                // "ICD-9" label.
                c.HeaderText = c.Name.Equals("code", StringComparison.OrdinalIgnoreCase) ? "PCS 代碼" : c.Name=="dept" ? "科別" :
c.Name=="sub_dept" ? "次專科" : c.Name=="eng" ? "處置說明" :
c.Name=="engdes" ? "代碼說明" : "ICD-9";
            }
            // choose is disabled when the page has no rows, so it cannot act without a current row
            // from the results.
            previous.Enabled = page>0; next.Enabled = (page+1)*100 < total; choose.Enabled = grid.Rows.Count>0;
            status.Text = "符合 "+total+" 筆 · 第 "+(page+1)+" 頁";
        } catch (Exception ex) { status.Text = ex.Message; }
    }
}

/*
 * A WinForms search panel over one ICD-10 table described by a SearchSpec: a query runs spec.Find
 * on a background task, the result is bound to a grid, and the current row or cell fills a
 * read-only detail box. For the ICD10_neo and ICD10_drug tables the grid switches to cell
 * selection, a CodeSelectionPanel holds the clicked code, and a combo box of index terms follows
 * the current row. The flags busy, bindingTable and syncingIndex stop event handlers from
 * re-entering while a search, a bind or a programmatic picker update is in progress. searchVersion
 * discards results from superseded searches. VerifyView and its helpers drive the controls in code
 * and throw on any mismatch.
 */
using System;
using System.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
class SearchView:UserControl{
 /// <summary>
 /// True only for ICD10_neo and ICD10_drug, whose rows carry several code columns instead of one
 /// code column.
 /// </summary>
 SearchSpec spec;Action<string> open;TextBox query=new TextBox(),detail=new TextBox();CheckBox prefix=new CheckBox();DataGridView grid=new DataGridView();Label status=new Label();Button search=new Button();bool busy;bool IsCodeTable{get{return spec.Table=="ICD10_neo"||spec.Table=="ICD10_drug";}}
 /// <summary>
 /// Find and ClearQuery both increment searchVersion, and a finished search binds only if its
 /// captured version is still current. syncingIndex is set while code writes to indexPicker, so its
 /// change handler starts no lookup. bindingTable is set during Bind, so selection events fired by
 /// the data source change are ignored. cellContext is the caption-and-name header that prefixes
 /// the detail text for a code cell.
 /// </summary>
 int searchVersion;bool syncingIndex,bindingTable;List<string> indexTerms=new List<string>();ComboBox indexPicker;CodeSelectionPanel tableCode;string cellContext="";
 public SearchView(SearchSpec s,Action<string> o){spec=s;open=o;Dock=DockStyle.Fill;Padding=new Padding(14);var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=80,WrapContents=true};query.Width=350;query.Margin=new Padding(0,6,10,6);search.Text="搜尋 (Enter)";search.Width=120;search.Height=34;
  prefix.Text="代碼前綴（可省略小數點）";prefix.AutoSize=true;prefix.Visible=s.Table=="ICD10_desc";prefix.Margin=new Padding(14,10,0,0);
  var clear=new Button{Text="清除查詢",Width=100,Height=34};top.Controls.Add(query);top.Controls.Add(search);top.Controls.Add(clear);top.Controls.Add(prefix);clear.Click+=delegate{ClearQuery();};var hint=new Label{Text="輸入代碼、中文或英文；空白搜尋可瀏覽前 500 筆。選取結果看詳細內容。",AutoSize=true,ForeColor=Color.DimGray,Margin=new Padding(0,4,0,0)};top.SetFlowBreak(prefix,true);top.Controls.Add(hint);
  var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal,Size=new Size(1000,550),SplitterDistance=310,SplitterWidth=7};
  grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.RowHeadersVisible=false;grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.AutoGenerateColumns=true;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(218,232,249);grid.DefaultCellStyle.SelectionForeColor=Color.Black;grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(246,249,252);grid.RowTemplate.Height=30;
  detail.Dock=DockStyle.Fill;detail.Multiline=true;detail.ReadOnly=true;detail.ScrollBars=ScrollBars.Vertical;detail.BackColor=Color.White;detail.BorderStyle=BorderStyle.FixedSingle;
  split.Panel1.Controls.Add(grid);
  split.Panel2.Controls.Add(detail);
  // Cell selection lets each code cell be picked on its own. The panel callback rebuilds the
  // detail from cellContext plus the description of whichever subcode the user chooses.
  if(IsCodeTable){split.Orientation=Orientation.Vertical;split.SplitterDistance=650;grid.SelectionMode=DataGridViewSelectionMode.CellSelect;tableCode=new CodeSelectionPanel(delegate(string selected){detail.Text=cellContext+MainForm.Describe(selected,false);});split.Panel2.Controls.Add(tableCode);hint.Text="用空格分隔關鍵字，會一併搜尋最上層 Index 主詞與下層項目；全部符合才列出。點選代碼可選完整子碼及複製。";}
  var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42};var copy=new Button{Text="複製詳細內容",AutoSize=true};var go=new Button{Text="開啟所選代碼",AutoSize=true};var children=new Button{Text="查看下層索引",AutoSize=true,Visible=s.Table=="ICD10_idx"||s.Table=="ICD10_eidx"};var parents=new Button{Text="查看上層索引",AutoSize=true,Visible=children.Visible};actions.Controls.AddRange(new Control[]{copy,go,children,parents});
  // The DRG button reads the code column of the current row, or gets null when no row is current.
  if(s.Table=="ICD10_desc")actions.Controls.Add(DrgBridge.Button("CM",delegate(){var r=Row();return r==null?null:Convert.ToString(r["code"]);}));
  status.Dock=DockStyle.Bottom;status.Height=26;status.Text="請輸入查詢條件。資料完全離線使用。";status.ForeColor=Color.DimGray;
  if(spec.Table=="ICD10_neo"||spec.Table=="ICD10_drug"){
   top.Height=118;top.SetFlowBreak(hint,true);top.Controls.Add(new Label{Text="Index 主詞：",AutoSize=true,Margin=new Padding(0,10,0,0)});
   indexPicker=new ComboBox{Width=470,DropDownStyle=ComboBoxStyle.DropDown,AutoCompleteMode=AutoCompleteMode.SuggestAppend,AutoCompleteSource=AutoCompleteSource.ListItems};
   string indexTable=spec.Table=="ICD10_neo"?"ICD10_neo_index":"ICD10_drug_index",field=spec.Table=="ICD10_neo"?"Name":"Substance";
   // Index terms are loaded once, sorted by name, from the companion index table chosen by
   // spec.Table.
   foreach(DataRow r in Program.Query("SELECT ["+field+"] FROM ["+indexTable+"] ORDER BY ["+field+"]").Rows)indexTerms.Add(Convert.ToString(r[0]));
   // A picker selection triggers a lookup only when the list is not being refilled and no bind is
   // running. Enter looks up the typed text instead.
   UpdateIndexChoices(null);top.Controls.Add(indexPicker);indexPicker.SelectedIndexChanged+=delegate{if(!syncingIndex&&!bindingTable&&indexPicker.SelectedItem!=null)SelectTableIndex(Convert.ToString(indexPicker.SelectedItem));};indexPicker.KeyDown+=delegate(Object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;FindTableIndex();}};}
  // WinForms docks from the last-added control backwards, so top is docked first, then status and
  // actions at the bottom, and split fills what remains.
  Controls.Add(split);Controls.Add(actions);Controls.Add(status);Controls.Add(top);
  search.Click+=async delegate{await Find();};query.KeyDown+=async delegate(Object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await Find();}};
  grid.SelectionChanged+=delegate{ShowDetail();};grid.CurrentCellChanged+=delegate{if(IsCodeTable)ShowDetail();};grid.CellDoubleClick+=delegate{OpenSelected();};copy.Click+=delegate{if(detail.Text.Length>0)Clipboard.SetText(detail.Text);};go.Click+=delegate{OpenSelected();};children.Click+=delegate{Navigate(false);};parents.Click+=delegate{Navigate(true);};}
 /// <summary>
 /// With null, every index term is offered. With results, only terms named by the rows are kept: a
 /// row's parentname, or its own name when parentname is blank or "NULL". For example, rows "Lung"
 /// (parent NULL) and a child under "Lung" both keep only "Lung". Matching ignores case and keeps
 /// the sorted order of indexTerms.
 /// </summary>
 void UpdateIndexChoices(DataTable results){
   if(indexPicker==null)return;
   IEnumerable<string> choices=indexTerms.AsEnumerable();
   if(results!=null){
     string nameField=spec.Table=="ICD10_neo"?"NAME":"Substance";
     HashSet<string> related=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
     foreach(DataRow r in results.Rows){
       string p=Convert.ToString(r["parentname"]).Trim();
       related.Add(p.Length==0||p.Equals("NULL",StringComparison.OrdinalIgnoreCase)?Convert.ToString(r[nameField]).Trim():p);
     }
     choices=choices.Where(related.Contains);
   }
   // Clearing Items and SelectedIndex raises change events, so syncingIndex is held until the
   // finally block resets it.
   syncingIndex=true;indexPicker.BeginUpdate();
   try{indexPicker.Items.Clear();indexPicker.Items.AddRange(choices.Cast<object>().ToArray());indexPicker.SelectedIndex=-1;indexPicker.Text="";
   }finally{indexPicker.EndUpdate();syncingIndex=false;}}
 void FindTableIndex(){if(indexPicker!=null)SelectTableIndex(indexPicker.Text);}
 void SelectTableIndex(string selected){
   // Does nothing while a search runs, during a bind, or for blank input.
   if(indexPicker==null||busy||bindingTable)return;string v=selected.Trim();if(v.Length==0)return;
   string nameField=spec.Table=="ICD10_neo"?"NAME":"Substance";
   // Fetches the top-level row and its direct children; asking for 501 rows lets Bind detect more
   // than 500. updateIndex is false, so the picker list is left as it is.
   try{string sql="SELECT TOP 501 * FROM ["+spec.Table+"] WHERE ["+nameField+"]=? OR [parentname]=? ORDER BY [Pkey]";
   Bind(Program.Query(sql,v,v),false);}catch(Exception ex){MessageBox.Show(ex.Message,"Index 查詢失敗");}}
 /// <summary>
 /// Selects the first index term and requires rows, then runs the query synchronously and requires
 /// rows and detail text. Code tables then get their cell and picker checks.
 /// </summary>
 public void VerifyView(string q){if(indexPicker!=null){indexPicker.SelectedIndex=0;FindTableIndex();if(grid.Rows.Count==0)throw new Exception("Table Index lookup failed: "+spec.Title);}query.Text=q;Bind(spec.Find(q,false),true);if(grid.Rows.Count==0||detail.Text.Length==0)throw new Exception("Empty view: "+spec.Title);if(IsCodeTable){VerifyCodeCells();VerifyIndexSync();}}

 /// <summary>
 /// Checks one top-level row and one child row. Selecting the name cell must set the picker to the
 /// row's index term without rebinding the grid, and then selecting a code cell must leave that
 /// term unchanged.
 /// </summary>
 void VerifyIndexSync(){
  object ds=grid.DataSource;bool childSeen=false,parentSeen=false;
  foreach(DataGridViewRow row in grid.Rows){DataRow d=((DataRowView)row.DataBoundItem).Row;
   string p=Convert.ToString(d["parentname"]).Trim();bool hasParent=p.Length>0&&!p.Equals("NULL",StringComparison.OrdinalIgnoreCase);
   // Skips rows whose kind (child or top-level) has already been checked.
   if(hasParent&&childSeen||!hasParent&&parentSeen)continue;
   grid.CurrentCell=row.Cells[spec.Table=="ICD10_neo"?"NAME":"Substance"];ShowCodeCell();
   string n=hasParent?p:Convert.ToString(d[spec.Table=="ICD10_neo"?"NAME":"Substance"]).Trim();
   if(indexPicker.Text!=n||grid.DataSource!=ds)throw new Exception("Index parent synchronization failed");
   grid.CurrentCell=row.Cells[spec.Table=="ICD10_neo"?"Malignant_Primary":"unintentional"];ShowCodeCell();
   if(indexPicker.Text!=n)throw new Exception("Index changed on code cell");
   if(hasParent)childSeen=true;else parentSeen=true;if(childSeen&&parentSeen)break;}
  if(!childSeen||!parentSeen)throw new Exception("Index sync coverage missing");}

 /// <summary>
 /// Selects code cells whose text starts with a capital letter and a digit, and requires the
 /// panel's selected code to equal the cell text. At least three cells are needed, plus one where a
 /// child selection succeeds and the detail shows that child's description. Finally a name cell
 /// must clear the selection.
 /// </summary>
 void VerifyCodeCells(){
  bool childSeen=false;int count=0;
  foreach(DataGridViewRow row in grid.Rows){
   foreach(DataGridViewCell c in row.Cells){
    if(!CodeColumn(c.OwningColumn.Name))continue;
    string code=Convert.ToString(c.Value).Trim();if(!Regex.IsMatch(code,"^[A-Z][0-9]"))continue;
    grid.CurrentCell=c;ShowCodeCell();if(tableCode.SelectedCode!=code)throw new Exception("Wrong selected table cell");count++;
    if(tableCode.VerifyChildSelection()){childSeen=true;if(detail.Text!=cellContext+MainForm.Describe(tableCode.SelectedCode,false))throw new Exception("Child code detail not refreshed");}
    if(count>=3&&childSeen)break;
   }
   if(count>=3&&childSeen)break;
  }
  if(!childSeen||count<3)throw new Exception("Missing table code test coverage");
  // The name column is not a code column, so ShowCodeCell leaves SelectedCode null.
  grid.CurrentCell=grid.Rows[0].Cells[spec.Table=="ICD10_neo"?"NAME":"Substance"];ShowCodeCell();
  if(tableCode.SelectedCode!=null)throw new Exception("Stale table code");
  grid.CurrentCell=grid.Rows[0].Cells[spec.Table=="ICD10_neo"?"Malignant_Primary":"unintentional"];ShowCodeCell();
 }
 /// <summary>
 /// Incrementing searchVersion here means a search still running will not bind its result after the
 /// clear.
 /// </summary>
 void ClearQuery(){searchVersion++;query.Clear();prefix.Checked=false;grid.DataSource=null;if(indexPicker!=null)UpdateIndexChoices(null);if(tableCode!=null)tableCode.SetCode(null);cellContext="";detail.Clear();status.Text="已清除，請輸入查詢條件。";query.Focus();}
 /// <summary>
 /// Ignored while busy. The query text and prefix flag are read on the UI thread before the
 /// background task starts.
 /// </summary>
 async Task Find(){if(busy)return;int version=++searchVersion;busy=true;search.Enabled=false;status.Text="查詢中…";string q=query.Text.Trim();bool pre=prefix.Checked;
 // The await resumes on the UI thread, so Bind can touch the controls. A stale version is dropped
 // silently.
 try{DataTable d=await Task.Run(()=>spec.Find(q,pre));if(version==searchVersion)Bind(d,true);}catch(Exception e){status.Text="查詢失敗";MessageBox.Show(e.Message,"查詢失敗");}finally{busy=false;search.Enabled=true;}}
 /// <summary>
 /// At most 500 rows are shown: queries ask for 501 rows, and when a 501st row is present the row
 /// at index 500 is removed. For example, 501 rows become 500, and the status suggests adding
 /// keywords.
 /// </summary>
 void Bind(DataTable t,bool updateIndex=false){bindingTable=true;try{bool limited=t.Rows.Count>500;if(limited)t.Rows.RemoveAt(500);if(updateIndex)UpdateIndexChoices(t);if(spec.Table=="ICD10_desc")CcMarker.Mark(t);grid.DataSource=t;
  foreach(DataGridViewColumn c in grid.Columns){
   c.HeaderText=MainForm.Caption(c.Name);
   // Hides the structural id and ordering columns.
   if(c.Name=="Serial"||c.Name=="ParentID"||c.Name=="Parentid"||c.Name=="Pkey"||c.Name=="SortID"||c.Name=="Level")c.Visible=false;
   if(IsCodeTable&&c.Name.Equals("parentname",StringComparison.OrdinalIgnoreCase))c.Visible=false;
   if(c.Width>640)c.Width=640;}
  if(spec.Table=="ICD10_desc")CcMarker.Style(grid);
  status.Text=limited?"顯示前 500 筆；請增加關鍵字縮小範圍。":"查到 "+t.Rows.Count+" 筆。";
 }finally{bindingTable=false;}ShowDetail();}
 /// <summary>
 /// Case-insensitive membership in a fixed column list; any table other than ICD10_neo uses the
 /// drug list.
 /// </summary>
 bool CodeColumn(string name){return (spec.Table=="ICD10_neo"?new[]{"Malignant_Primary","Malignant_Secondary","Malignant_Ca in situ","Benign","Uncertain_Behavior","Unspecified"}:new[]{"unintentional","self-harm","Assault","Undetermined","effect","Underdosing"}).Contains(name,StringComparer.OrdinalIgnoreCase);}
 /// <summary>
 /// The panel and cellContext are reset first so a previous code never lingers when this cell has
 /// none.
 /// </summary>
 void ShowCodeCell(){if(tableCode==null||bindingTable)return;tableCode.SetCode(null);cellContext="";DataRow r=Row();DataGridViewCell cell=grid.CurrentCell;if(r==null||cell==null){detail.Text="請選擇表格中的代碼。";return;}
  // The picker text follows the row's index term; syncingIndex keeps this from triggering a
  // lookup.
  if(indexPicker!=null){string parent=Convert.ToString(r["parentname"]).Trim();syncingIndex=true;try{indexPicker.Text=string.IsNullOrWhiteSpace(parent)||parent.Equals("NULL",StringComparison.OrdinalIgnoreCase)?Convert.ToString(r[spec.Table=="ICD10_neo"?"NAME":"Substance"]).Trim():parent;}finally{syncingIndex=false;}}
  string col=cell.OwningColumn.Name;if(!CodeColumn(col)){detail.Text="請點選代碼儲存格（例如惡性原發、良性、意外中毒或不良反應欄）。";return;}
  string code=Convert.ToString(r[col]).Trim();
  cellContext="【"+MainForm.Caption(col)+"】\r\n"+Convert.ToString(r[spec.Table=="ICD10_neo"?"NAME":"Substance"])+"\r\n\r\n";
  // Empty, "-", "--" and "NULL" cells count as having no code.
  if(string.IsNullOrEmpty(code)||code=="--"||code=="-"||code=="NULL"){detail.Text=cellContext+"此儲存格沒有可選代碼。";return;}
  // If SetCode or Describe throws, the panel is cleared and the message is shown instead.
  try{tableCode.SetCode(code);detail.Text=cellContext+MainForm.Describe(code,false);}catch(Exception ex){tableCode.SetCode(null);detail.Text=ex.Message;}
 }
 /// <summary>
 /// Returns null when there is no current row or it is not bound to a DataRowView.
 /// </summary>
 DataRow Row(){return grid.CurrentRow!=null&&grid.CurrentRow.DataBoundItem is DataRowView?((DataRowView)grid.CurrentRow.DataBoundItem).Row:null;}
 /// <summary>
 /// ICD10_desc shows the full description of the row's code. Other tables list each non-empty
 /// column as "caption：value".
 /// </summary>
 void ShowDetail(){if(IsCodeTable){ShowCodeCell();return;}DataRow r=Row();if(r==null){detail.Text="沒有符合的資料。";return;}try{if(spec.Table=="ICD10_desc"){detail.Text=MainForm.Describe(Convert.ToString(r["code"]),true);return;}
  var lines=new StringBuilder();foreach(DataColumn c in r.Table.Columns){string v=Convert.ToString(r[c]);if(v.Length>0)lines.AppendLine(MainForm.Caption(c.ColumnName)+"："+v+"\r\n");}detail.Text=lines.ToString();}catch(Exception e){detail.Text=e.Message;}}
 /// <summary>
 /// Code tables open the panel's selection. Otherwise the code column is tried first, then ICDCode,
 /// then the current cell when it starts with a letter and a digit.
 /// </summary>
 void OpenSelected(){if(IsCodeTable){if(!string.IsNullOrEmpty(tableCode.SelectedCode))open(tableCode.SelectedCode);else MessageBox.Show("請先點選表格中的代碼儲存格。","選擇代碼");return;}DataRow r=Row();if(r==null)return;if(r.Table.Columns.Contains("code"))open(Convert.ToString(r["code"]));else if(r.Table.Columns.Contains("ICDCode"))open(Convert.ToString(r["ICDCode"]));else if(grid.CurrentCell!=null){string col=grid.CurrentCell.OwningColumn.Name;string code=Convert.ToString(r[col]);if(Regex.IsMatch(code,"^[A-Z][0-9]")){open(code);return;}MessageBox.Show("請先點選表格中的代碼儲存格，再開啟代碼。","選擇代碼");}}
 /// <summary>
 /// For parent, reads ParentID and loads the row whose Serial equals it. For children, loads rows
 /// whose ParentID equals this Serial, excluding the row itself. The picker list is not updated.
 /// </summary>
 void Navigate(bool parent){if(busy)return;DataRow r=Row();if(r==null)return;
  try{double id=Convert.ToDouble(r[parent?"ParentID":"Serial"]);string sql="SELECT TOP 501 "+spec.Fields+" FROM ["+spec.Table+"] WHERE "+(parent?"[Serial]=?":"[ParentID]=? AND [Serial]<>?")+" ORDER BY [Serial]";DataTable t=Program.Query(sql,parent?new object[]{id}:new object[]{id,id});if(t.Rows.Count==0){MessageBox.Show(parent?"沒有上層索引。":"沒有下層索引。","索引");return;}Bind(t);}catch(Exception e){MessageBox.Show(e.Message);}}}

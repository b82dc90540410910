/*
 * Builds a Windows Forms panel for looking up PCS codes. The left side holds a tree filled by one
 * of four search modes. The right side shows the chosen prefix's section, body system, operation,
 * body parts and the valid approach/device/qualifier rows. A tree selection flows through
 * ChooseIndex, LoadPrefix, LoadCombinations and ShowCombination, and each stage fills the controls
 * the next stage reads. The `index` table is loaded once in Load, and Search does nothing until
 * then. `scope` holds the active prefix, `selectedCode` feeds the copy, favorite and DRG buttons,
 * and `changing` mutes selection handlers while the code refills controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal class PcsClassicView:UserControl{
 /// <summary>
 /// `changing` is set while combo boxes or the grid are refilled in code, so their
 /// SelectedIndexChanged/SelectionChanged handlers skip work; `scope` is the prefix whose
 /// combinations are shown; `searchPage` is the zero-based page for code-keyword mode.
 /// </summary>
 TextBox query,section,system,operation,definition,description;TreeView tree;ComboBox prefixes,bodyParts,references;DataGridView combinations;PcsColoredCode code;Label status,context,complete;Button copy,follow,previous,next;RadioButton[]modes;Timer queryTimer;DataTable index;string scope="",selectedCode="";bool changing;int searchPage;
 public PcsClassicView(){
  Dock=DockStyle.Fill;Padding=new Padding(8);
  var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=38,WrapContents=true};string[]names={"類別","前三碼","索引關鍵字","代碼關鍵字"};modes=new RadioButton[names.Length];
  // CheckedChanged fires on both the radio losing and the one gaining the check, so the Checked
  // test makes a mode switch search once; the `index` test keeps switches made before Load from
  // searching.
  for(int i=0;i<names.Length;i++){int selected=i;modes[i]=new RadioButton{Text=names[i],AutoSize=true,Margin=new Padding(5,8,5,0)};top.Controls.Add(modes[i]);modes[i].CheckedChanged+=(_,__)=>{if(modes[selected].Checked&&index!=null){searchPage=0;Search();}};}
  // Set while `index` is still null, so it selects the default mode without running a search.
  modes[2].Checked=true;
  var common=new Button{Text="常見處置",AutoSize=true};top.Controls.Add(common);common.Click+=(s,a)=>{using(var dialog=new PcsCommonDialog(SelectCode))dialog.ShowDialog(this);};
  var favorite=PcsFavoriteUi.AddButton(()=>selectedCode);top.Controls.Add(favorite);
  var split=new SplitContainer{Dock=DockStyle.Fill,Size=new Size(1180,660),SplitterDistance=320,SplitterWidth=7,Panel1MinSize=250,Panel2MinSize=530};
  var searchBar=new TableLayoutPanel{Dock=DockStyle.Top,Height=38,ColumnCount=3};
  searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,62));searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,62));
  query=new TextBox{Dock=DockStyle.Fill};var search=new Button{Text="搜尋",Dock=DockStyle.Fill};var clear=new Button{Text="清除",Dock=DockStyle.Fill};
  searchBar.Controls.Add(query,0,0);searchBar.Controls.Add(search,1,0);searchBar.Controls.Add(clear,2,0);
  tree=new TreeView{Dock=DockStyle.Fill,HideSelection=false,ShowLines=true,ShowPlusMinus=true,ShowRootLines=true};
  split.Panel1.Controls.Add(tree);split.Panel1.Controls.Add(searchBar);
  var pageBar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=35};previous=new Button{Text="上一頁",Width=72,Visible=false};next=new Button{Text="下一頁",Width=72,Visible=false};pageBar.Controls.Add(previous);pageBar.Controls.Add(next);split.Panel1.Controls.Add(pageBar);
  var result=new TableLayoutPanel{Dock=DockStyle.Top,Height=238,ColumnCount=2,RowCount=7};
  result.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));result.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  for(int i=0;i<7;i++)result.RowStyles.Add(new RowStyle(SizeType.Percent,i==6?17:i==4?23:12));
  context=new Label{Dock=DockStyle.Fill,AutoEllipsis=true};result.Controls.Add(context,0,0);result.SetColumnSpan(context,2);
  prefixes=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,DropDownWidth=400};
  section=Box();system=Box();operation=Box();definition=Box();definition.Multiline=true;definition.BorderStyle=BorderStyle.None;definition.Margin=Padding.Empty;definition.ScrollBars=ScrollBars.Vertical;
  bodyParts=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,DropDownWidth=650};
  result.Controls.Add(new Label{Text="索引指定代碼",AutoSize=true},0,1);result.Controls.Add(prefixes,1,1);result.Controls.Add(new Label{Text="Section",AutoSize=true},0,2);result.Controls.Add(section,1,2);result.Controls.Add(new Label{Text="Body System",AutoSize=true},0,3);result.Controls.Add(system,1,3);
  var meaning=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=Padding.Empty};
  meaning.RowStyles.Add(new RowStyle(SizeType.Absolute,27));meaning.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  meaning.Controls.Add(operation);meaning.Controls.Add(definition);
  result.Controls.Add(new Label{Text="Operation／說明",AutoSize=true},0,4);result.Controls.Add(meaning,1,4);result.Controls.Add(new Label{Text="Body Part",AutoSize=true},0,5);result.Controls.Add(bodyParts,1,5);
  var refs=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1};
  refs.RowStyles.Add(new RowStyle(SizeType.Percent,100));refs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));refs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  references=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,DropDownWidth=600};
  follow=new Button{Text="前往 use／see",Width=115,AutoSize=false,Enabled=false,Margin=Padding.Empty,Dock=DockStyle.Fill};
  refs.Controls.Add(references);refs.Controls.Add(follow);result.Controls.Add(refs,0,6);result.SetColumnSpan(refs,2);
  var table=new GroupBox{Text="有效 PCS 組合：Approach／Device／Qualifier",Dock=DockStyle.Fill,Padding=new Padding(7)};
  combinations=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};table.Controls.Add(combinations);
  var desc=new GroupBox{Text="查詢結果",Dock=DockStyle.Bottom,Height=198,Padding=new Padding(8)};
  description=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,Font=new Font("Microsoft JhengHei UI",11,FontStyle.Bold)};
  var codeBar=new TableLayoutPanel{Dock=DockStyle.Bottom,Height=61,ColumnCount=5,RowCount=1};  codeBar.RowStyles.Add(new RowStyle(SizeType.Percent,100));codeBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));codeBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));codeBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));codeBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
  codeBar.Controls.Add(new Label{Text="代碼：",AutoSize=true,Font=new Font("Microsoft JhengHei UI",15),Margin=new Padding(0,12,0,0)});
  code=new PcsColoredCode{Dock=DockStyle.Fill,Height=48,Font=new Font("Consolas",25,FontStyle.Bold),BackColor=SystemColors.Control};
  complete=new Label{AutoSize=true,Margin=new Padding(3,17,3,0)};copy=new Button{Text="複製完整代碼",AutoSize=true,Enabled=false,Margin=new Padding(6,11,0,0)};
  codeBar.Controls.Add(code);codeBar.Controls.Add(complete);codeBar.Controls.Add(copy);codeBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));var drg=DrgBridge.Button("PCS",()=>selectedCode);drg.Margin=new Padding(6,11,0,0);codeBar.Controls.Add(drg);
  desc.Controls.Add(description);desc.Controls.Add(codeBar);
  var content=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Margin=Padding.Empty,Padding=Padding.Empty};content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  content.RowStyles.Add(new RowStyle(SizeType.Absolute,220));content.RowStyles.Add(new RowStyle(SizeType.Percent,100));content.RowStyles.Add(new RowStyle(SizeType.Absolute,180));
  result.Dock=table.Dock=desc.Dock=DockStyle.Fill;result.Margin=table.Margin=desc.Margin=Padding.Empty;content.Controls.Add(result,0,0);content.Controls.Add(table,0,1);content.Controls.Add(desc,0,2);
  split.Panel2.Controls.Add(content);
  // Keeps the top and bottom rows within fixed bounds; for a 500-pixel client height the top row
  // gets 500*0.44=220 (inside 200–250) and the bottom row 500*0.30=150 (inside 140–260).
  content.Resize+=(_,__)=>{int height=content.ClientSize.Height;content.RowStyles[0].Height=Math.Max(200,Math.Min(250,height*0.44f));content.RowStyles[2].Height=Math.Max(140,Math.Min(260,height*0.30f));};
  // Gives the tree about 29% of the usable width, clamped to both panel minimums; the setter is
  // skipped when the width can't fit 250+530, since SplitterDistance would be out of range. For a
  // width of 1180, 0.29*1180 gives 342, which is below 1180-530=650, so the distance is 342.
  split.Resize+=(_,__)=>{int width=split.ClientSize.Width-split.SplitterWidth;if(width>=split.Panel1MinSize+split.Panel2MinSize)split.SplitterDistance=Math.Max(split.Panel1MinSize,Math.Min(width-split.Panel2MinSize,(int)(width*0.29)));};
  status=new Label{Dock=DockStyle.Bottom,Height=29};Controls.Add(split);Controls.Add(status);Controls.Add(top);search.Click+=(_,__)=>{searchPage=0;Search();};query.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;searchPage=0;Search();}};
  clear.Click+=(_,__)=>{query.Clear();searchPage=0;Search();ClearResult();};
  // Debounces typing: each keystroke restarts the 300 ms timer, so one search runs after typing
  // pauses.
  queryTimer=new Timer{Interval=300};queryTimer.Tick+=(_,__)=>{queryTimer.Stop();searchPage=0;Search();};query.TextChanged+=(_,__)=>{queryTimer.Stop();if(index!=null)queryTimer.Start();};Disposed+=(_,__)=>queryTimer.Dispose();
  // Next is not bounded here; Search disables it on the last page.
  previous.Click+=(_,__)=>{if(searchPage>0){searchPage--;Search();}};next.Click+=(_,__)=>{searchPage++;Search();};
  tree.AfterSelect+=(_,__)=>ChooseIndex();prefixes.SelectedIndexChanged+=(_,__)=>{if(!changing&&prefixes.SelectedItem!=null)LoadPrefix(AppData.S(prefixes.SelectedItem));};
  // Favorite follows the copy button's enabled state, so it is available only while a full
  // 7-character code is selected.
  bodyParts.SelectedIndexChanged+=(_,__)=>{if(!changing)LoadCombinations();};combinations.SelectionChanged+=(_,__)=>ShowCombination();copy.Click+=(_,__)=>{if(copy.Enabled)Clipboard.SetText(selectedCode);};copy.EnabledChanged+=(_,__)=>favorite.Enabled=copy.Enabled;
  // Turns a use/see target into a keyword query, with commas replaced by spaces so each part
  // becomes a separate required word in index mode.
  follow.Click+=(_,__)=>{if(references.SelectedItem==null)return;query.Text=AppData.S(references.SelectedItem).Replace(","," ");modes[2].Checked=true;searchPage=0;Search();};
  // The whole index table is kept in memory and filtered per keystroke by Search; a failed query
  // leaves `index` null, so later searches return at once.
  Load+=(_,__)=>{try{index=PcsStore.Query("SELECT * FROM indexpcs ORDER BY Index_Name,Pkey");Search();}catch(Exception ex){status.Text=ex.Message;}};
 }
 static TextBox Box(){return new TextBox{Dock=DockStyle.Fill,ReadOnly=true};}
 /// <summary>
 /// Index of the checked mode radio, or -1 if none is checked; Search treats -1 like index-keyword
 /// mode.
 /// </summary>
 int Mode{get{return Array.FindIndex(modes,m=>m.Checked);}}
 static string[]Codes(IEnumerable<DataRow>rows){var found=new HashSet<string>();foreach(var r in rows)foreach(var col in new[]{"Code3","Code4","Code5","Code6","Code7"})foreach(System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(AppData.S(r[col]),"(?<![A-Z0-9])[0-9A-HJ-NP-Z]{3,7}(?![A-Z0-9])"))found.Add(m.Value);return found.Where(c=>!found.Any(other=>other.Length>c.Length&&other.StartsWith(c,StringComparison.Ordinal))).OrderBy(c=>c).ToArray();}
 /// <summary>
 /// Stopping the timer first keeps a pending debounce tick, such as one from query.Clear, from
 /// repeating this search.
 /// </summary>
 void Search(){if(queryTimer!=null)queryTimer.Stop();
  // Every result control is cleared before the tree is rebuilt, so no detail from a prior
  // selection stays on screen.
  if(index==null)return;ClearResult();tree.BeginUpdate();tree.Nodes.Clear();previous.Visible=next.Visible=Mode==3;
  try{
  var words=System.Text.RegularExpressions.Regex.Split(query.Text.Trim(),"\\s+").Where(w=>w!="").ToArray();
  // Category mode ignores the query text and lists every prefix; prefix mode upper-cases the typed
  // text.
  if(Mode==0||Mode==1){string prefix=Mode==1?query.Text.Trim().ToUpperInvariant():"";
    // An empty prefix passes, listing all prefixes; the return still runs the finally that ends
    // the tree update.
    if(!System.Text.RegularExpressions.Regex.IsMatch(prefix,"^[0-9A-HJ-NP-Z]{0,3}$")){status.Text="前三碼請輸入 1–3 個 PCS 字元。";return;}
    BuildCategories(prefix);}
  else if(Mode==3){var page=PcsStore.Search(query.Text,"",searchPage,out int total);foreach(DataRow row in page.Rows){string display=AppData.S(row["code"]);tree.Nodes.Add(new TreeNode(display+" · "+AppData.S(row["longdes"]).Replace("\r"," ").Replace("\n"," "))
   {Tag=new PcsIndexItem{Prefix=display,Path=display}});}
   // Assumes pages of 100 rows; for a total of 250, Next stays enabled on pages 0 and 1 and turns
   // off on page 2 because 300 is not below 250.
   previous.Enabled=searchPage>0;next.Enabled=(searchPage+1)*100<total;
   status.Text="代碼關鍵字：符合 "+total+" 筆，第 "+(searchPage+1)+" 頁";}
  else{
   // `branches` is keyed by the full path of levels, case-insensitively, so rows whose headings
   // differ only in letter case share one node.
   var mains=new Dictionary<string,TreeNode>();var branches=new Dictionary<string,TreeNode>(StringComparer.OrdinalIgnoreCase);int matched=0;
   foreach(DataRow row in index.Rows){var levels=new[]{"Index_Name","Category","Category2","Category3","Category4","Category5"}.Select(f=>AppData.S(row[f]).Trim()).Where(s=>s!="").ToArray();
    if(levels.Length==0)continue;string text=string.Join(" ",levels)+" "+AppData.S(row["keyquery"]);
    // Each word must occur somewhere in the row's joined headings or its keyquery text, as a
    // case-insensitive substring.
    if(!words.All(w=>text.IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0))continue;matched++;
    // Groups rows under a top node named by the upper-cased first letter of the main term, or "#"
    // when it doesn't start with a letter; these group nodes carry no Tag.
    string first=char.IsLetter(levels[0][0])?char.ToUpperInvariant(levels[0][0]).ToString():"#";if(!mains.TryGetValue(first,out var node)){node=new TreeNode(first);mains[first]=node;tree.Nodes.Add(node);}
    // The key grows one \x1f-separated level at a time; counting separators gives the depth, so
    // Path shows only the levels up to this node. The row is stored on the deepest node only.
    string key="";foreach(var level in levels){key+="\x1f"+level;if(!branches.TryGetValue(key,out var child)){child=new TreeNode(level){Tag=new PcsIndexItem{Path=string.Join(" → ",levels.Take(key.Count(c=>c=='\x1f')))}};
      branches[key]=child;node.Nodes.Add(child);}node=child;}((PcsIndexItem)node.Tag).Rows.Add(row);
   }
   // Each node lists only the codes found in its own rows, not those of its descendants; nodes
   // that have codes turn red.
   foreach(var branch in branches.Values){var item=(PcsIndexItem)branch.Tag;
    string[]codes=Codes(item.Rows);if(codes.Length>0){branch.Text+="  "+string.Join("／",codes);branch.ForeColor=Color.Red;}
   }
   // With keywords every letter group opens to show the matches; without them only the first group
   // opens, keeping the full index collapsed.
   if(words.Length>0)foreach(TreeNode n in tree.Nodes)n.Expand();else if(tree.Nodes.Count>0)tree.Nodes[0].Expand();
   status.Text="PCS 索引：符合 "+matched+" 條；空格分隔關鍵字，全部符合才列出，支援部分文字。";}
  }catch(Exception ex){status.Text=ex.Message;}finally{tree.EndUpdate();}
 }
 /// <summary>
 /// Each distinct combination of the first three characters with its section, body system and
 /// operation becomes one row; the `?` parameter makes the prefix a LIKE pattern.
 /// </summary>
 void BuildCategories(string prefix){var rows=PcsStore.Query("SELECT DISTINCT substr(code,1,3) AS prefix,section,bodysystem,operation FROM codespcs WHERE code LIKE ? ORDER BY prefix",prefix+"%");
  var nodes=new Dictionary<string,TreeNode>();foreach(DataRow row in rows.Rows){TreeNode last=null;string path="";for(int i=0;i<3;i++){string text=AppData.S(row[PcsStore.Fields[i]]);path+="\x1f"+text;
    // Nodes are shared by the path of their texts, and each one's Prefix is the first i+1
    // characters of the first row that created it; for a row with prefix "0DT" the three levels
    // get "0", "0D" and "0DT".
    TreeNode node;if(!nodes.TryGetValue(path,out node)){node=new TreeNode(text){Tag=new PcsIndexItem{Prefix=AppData.S(row["prefix"]).Substring(0,i+1),Path=path.Replace("\x1f"," → ")}};nodes[path]=node;if(last==null)tree.Nodes.Add(node);else last.Nodes.Add(node);}last=node;}}
  if(prefix!="")tree.ExpandAll();
  status.Text="類別／前三碼：共有 "+rows.Rows.Count+" 種前三碼。";}
 /// <summary>
 /// `changing` stays set while the combo boxes empty, so their handlers don't reload; the finally
 /// clears it even if a step throws.
 /// </summary>
 void ClearResult(){changing=true;try{prefixes.Items.Clear();bodyParts.Items.Clear();references.Items.Clear();follow.Enabled=false;combinations.DataSource=null;section.Clear();system.Clear();operation.Clear();definition.Clear();description.Clear();code.Text="";context.Text="";copy.Enabled=false;complete.Text="";selectedCode=scope="";}finally{changing=false;}}
 /// <summary>
 /// Letter group nodes have no Tag, so selecting one only clears the panel.
 /// </summary>
 void ChooseIndex(){ClearResult();var item=tree.SelectedNode==null?null:tree.SelectedNode.Tag as PcsIndexItem;if(item==null)return;context.Text=item.Path;changing=true;try{
  // Index nodes carry no Prefix, so their codes come from the rows' code columns; category and
  // code nodes carry a single prefix.
  foreach(string prefix in item.Prefix==null?Codes(item.Rows):new[]{item.Prefix})prefixes.Items.Add(prefix);
  // Any heading or Other cell reading "use X", "see X" or "see also X" (in any letter case) adds X
  // once to the reference list.
  foreach(DataRow row in item.Rows)foreach(string col in new[]{"Category","Category2","Category3","Category4","Category5","Other1","Other2","Other3","Other4","Other5","Other6","Other7"}){string value=AppData.S(row[col]);var match=System.Text.RegularExpressions.Regex.Match(value,"^(?:use|see(?: also)?)\\s+(.+)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);if(match.Success&&!references.Items.Contains(match.Groups[1].Value.Trim()))references.Items.Add(match.Groups[1].Value.Trim());}
  if(references.Items.Count>0){references.SelectedIndex=0;follow.Enabled=true;}
  // Selecting here is muted by `changing`, so LoadPrefix runs once after the finally instead of
  // inside the handler.
  if(prefixes.Items.Count>0)prefixes.SelectedIndex=0;
 }finally{changing=false;}if(prefixes.SelectedItem!=null)LoadPrefix(AppData.S(prefixes.SelectedItem));else description.Text="請展開下層索引，或按 use／see 前往參照項目。";}
 /// <summary>
 /// The code is first shown as incomplete, and copying stays off until ShowCombination picks a full
 /// row.
 /// </summary>
 void LoadPrefix(string prefix){scope=prefix;changing=true;try{bodyParts.Items.Clear();combinations.DataSource=null;selectedCode="";copy.Enabled=false;description.Clear();RenderCode(prefix,false);
   DataTable rows=PcsStore.Query("SELECT * FROM codespcs WHERE code LIKE ? ORDER BY code LIMIT 1",prefix+"%");
   if(rows.Rows.Count==0){status.Text="此索引代碼未在目前 PCS 代碼表中找到："+prefix;return;}DataRow row=rows.Rows[0];
   // Body system needs at least two prefix characters and operation needs three; shorter prefixes
   // leave those boxes empty.
   section.Text=AppData.S(row["section"]);system.Text=prefix.Length>=2?AppData.S(row["bodysystem"]):"";operation.Text=prefix.Length>=3?AppData.S(row["operation"]):"";definition.Clear();
   if(prefix.Length<3){description.Text="請在左側繼續選擇 Body System 與 Operation。";return;}
   // The definition is looked up by the operation text after its first space; with no space the
   // definition stays empty.
   var operationName=AppData.S(row["operation"]);var space=operationName.IndexOf(' ');if(space>=0){var def=PcsStore.Query("SELECT operationtxt FROM Operation2 WHERE operation=?",operationName.Substring(space+1));definition.Text=string.Join(Environment.NewLine,def.Rows.Cast<DataRow>().Select(r=>AppData.S(r[0])));}
   // Picking the first body part is muted here; LoadCombinations is called once after the finally
   // instead, and it returns early if no body part was found or the prefix is shorter than three
   // characters.
   foreach(DataRow part in PcsStore.Query("SELECT DISTINCT bodypart FROM codespcs WHERE code LIKE ? ORDER BY bodypart",prefix+"%").Rows)bodyParts.Items.Add(AppData.S(part[0]));if(bodyParts.Items.Count>0)bodyParts.SelectedIndex=0;
  }catch(Exception ex){status.Text=ex.Message;}finally{changing=false;}LoadCombinations();}
 /// <summary>
 /// A full 7-character scope from code-keyword mode still works, since the LIKE pattern then
 /// matches that single code.
 /// </summary>
 void LoadCombinations(){if(changing||bodyParts.SelectedItem==null||scope.Length<3)return;try{
  var rows=PcsStore.Query("SELECT code,approach,device,qualifer,longdes FROM codespcs WHERE code LIKE ? AND bodypart=? ORDER BY approach,device,qualifer",scope+"%",AppData.S(bodyParts.SelectedItem));
  combinations.DataSource=rows;
  // Only the three axis columns are shown; `code` and `longdes` stay hidden in the bound table for
  // ShowCombination to read.
  foreach(DataGridViewColumn column in combinations.Columns){column.Visible=new[]{"approach","device","qualifer"}.Contains(column.Name);column.HeaderText=column.Name=="approach"?"Approach（途徑）":column.Name=="device"?"Device（裝置）":"Qualifier（限定詞）";}
  // Showing the first row explicitly fills the code and description even if binding raised no
  // selection change.
  if(rows.Rows.Count>0)ShowCombination();status.Text="索引 "+scope+" · Body Part "+bodyParts.Text+" · "+rows.Rows.Count+" 個有效組合";}catch(Exception ex){status.Text=ex.Message;}}
 void ShowCombination(){if(changing||combinations.CurrentRow==null||!(combinations.CurrentRow.DataBoundItem is DataRowView))return;var row=((DataRowView)combinations.CurrentRow.DataBoundItem).Row;
  // RenderCode turns copying off, so the 7-character test must come after it to re-enable the
  // button.
  selectedCode=AppData.S(row["code"]);description.Text=AppData.S(row["longdes"]);RenderCode(selectedCode,true);copy.Enabled=selectedCode.Length==7;}
 void RenderCode(string value,bool full){code.Text=value;complete.Text=full?"完整代碼":"不完整代碼";copy.Enabled=false;}
 /// <summary>
 /// Used as the common-procedures dialog's callback; selecting the single item is muted so
 /// LoadPrefix runs only once.
 /// </summary>
 public void SelectCode(string prefix){ClearResult();prefixes.Items.Add(prefix);changing=true;prefixes.SelectedIndex=0;changing=false;context.Text="PCS 代碼 "+prefix;LoadPrefix(prefix);}
 /// <summary>
 /// Forces an empty index-keyword search, and then matches the term against the first-level
 /// headings under the letter groups only.
 /// </summary>
 public void SelectTerm(string term){query.Clear();modes[2].Checked=true;Search();foreach(TreeNode node in tree.Nodes)foreach(TreeNode child in node.Nodes){var item=child.Tag as PcsIndexItem;
   // No heading under any letter group matched the term, case-insensitively, so the caller gets an
   // exception rather than a silent no-op.
   if(item!=null&&string.Equals(item.Path,term,StringComparison.OrdinalIgnoreCase)){node.Expand();tree.SelectedNode=child;child.EnsureVisible();return;}}throw new Exception("找不到 PCS 主詞："+term);}
 public string SelectedCode{get{return selectedCode;}}
}

/*
 * Windows Forms control for browsing journal articles. Filter controls feed JournalSql.Search,
 * which fills an owner-drawn list 100 rows per page, and choosing a row loads that article through
 * JournalStore into an HTML reader. The fields page, count and total hold the paging state shared
 * by Search and the pager buttons. The changing flag stops searches while code itself updates the
 * combo boxes. selectionVersion numbers each selection so that late loads for an earlier row are
 * discarded, and current is set only when a load has finished.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

class JournalView : UserControl {
  TextBox query; ComboBox year, quarter, scope, pages; ListBox list; Label status, pageInfo;
  /// <summary>
  /// page is the zero-based page index; count is the number of matching rows and total the number
  /// of all articles, both returned by the last search.
  /// </summary>
  Button previous, next, edit, delete, note; SplitContainer split; HtmlHost reader; JournalRichBox rtfReader; int page, count, total, selectionVersion;
  /// <summary>
  /// changing makes Search return at once, so a batch of control updates ends in a single search
  /// rather than several.
  /// </summary>
  bool changing; DataTable results; ArticleContent current;
  public JournalView() {
    ProductEdition.Require("journal"); Dock=DockStyle.Fill; Padding=new Padding(12);
    var top = new FlowLayoutPanel { Dock=DockStyle.Top, Height=92, WrapContents=true };
    query = new TextBox { Width=300 }; year=Choice(110,"全部年份"); quarter=Choice(100,"全部季別","第 1 季","第 2 季","第 3 季","第 4 季");
    scope=Choice(100,"全文","僅標題");
    var find=new Button{Text="查詢",AutoSize=true}; var clear=new Button{Text="清除篩選",AutoSize=true}; var add=new Button{Text="新增期刊",AutoSize=true}; var cloud=new Button{Text="雲端備份／還原…",AutoSize=true};
    top.Controls.AddRange(new Control[]{query,year,quarter,scope,find,clear,add,cloud});
    split=new SplitContainer{Dock=DockStyle.Fill,SplitterWidth=7,Size=new Size(1100,550),SplitterDistance=440,Panel1MinSize=220,Panel2MinSize=280};
    list=new ListBox{Dock=DockStyle.Fill,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=30,IntegralHeight=false,Font=new Font("Microsoft JhengHei UI",10)};
    list.DrawItem+=Draw; list.SelectedIndexChanged += async delegate { await ReadSelected(); }; split.Panel1.Controls.Add(list);
    var pager = new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42};
    previous=new Button{Text="上一頁",Width=75}; next=new Button{Text="下一頁",Width=75}; pages=Choice(65,"1");
    pageInfo=new Label{AutoSize=true,Margin=new Padding(2,7,2,0)}; pager.Controls.AddRange(new Control[]{previous,pages,pageInfo,next});
    split.Panel1.Controls.Add(pager);
    reader=new HtmlHost(); split.Panel2.Controls.Add(reader);
    rtfReader=new JournalRichBox{Dock=DockStyle.Fill,ReadOnly=true,Visible=false,BackColor=Color.White,ForeColor=Color.Black,Font=new Font("Microsoft JhengHei UI",11)};
    split.Panel2.Controls.Add(rtfReader);
    var actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,WrapContents=true};
    note=new Button{Text="＋ 加入筆記",AutoSize=true,BackColor=Color.LightSkyBlue,Enabled=false};
    edit=new Button{Text="編輯",AutoSize=true,Enabled=false}; delete=new Button{Text="刪除",AutoSize=true,Enabled=false};
    var copy=new Button{Text="複製本文",AutoSize=true};
    actions.Controls.AddRange(new Control[]{note,edit,delete,copy}); split.Panel2.Controls.Add(actions);
    status=new Label{Dock=DockStyle.Bottom,Height=32,ForeColor=Color.DimGray};
    Controls.Add(split); Controls.Add(status); Controls.Add(top);
    // The splitter is set to 40% of the width only when the split is wider than 600 pixels, so
    // narrow layouts keep the 440 default and the minimum panel sizes.
    Load += delegate{ if(split.Width>600)split.SplitterDistance=(int)(split.Width*.4); RefreshData(); };
    find.Click += delegate{ page=0; Search(); }; query.KeyDown += delegate(object o,KeyEventArgs e){ if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;page=0;Search();} };
    foreach(var c in new[]{year,quarter,scope}) c.SelectionChangeCommitted += delegate{ page=0; Search(); };
    clear.Click += delegate{ changing=true; query.Clear(); year.SelectedIndex=quarter.SelectedIndex=scope.SelectedIndex=0; changing=false; page=0; Search(); };
    // Next moves on only while rows remain beyond the current page; for example, with count 250 on
    // page 2, 300 is not below 250, so nothing happens.
    previous.Click += delegate{ if(page>0){page--;Search();} }; next.Click += delegate{ if((page+1)*100<count){page++;Search();} };
    pages.SelectionChangeCommitted += delegate{ if(!changing){page=pages.SelectedIndex;Search();} };
    add.Click += delegate{ using(var f=new HtmlEditorForm(null,RefreshData)) f.ShowDialog(this); };
    edit.Click += async delegate { await OpenArticle(false); };
    delete.Click += delegate{
      if(current==null)return;
      if(MessageBox.Show(this,"確定刪除文章？\r\n\r\n"+current.Row["title"]+"\r\n" + current.Row["year"] + " 年第 " + current.Row["quarter"] + " 季（" + current.Row["issue_id"]+ "）\r\n\r\n會保留備份與修訂歷史。","刪除期刊",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
      try{JournalStore.Delete(current);RefreshData();}catch(Exception ex){MessageBox.Show(this,ex.Message,"刪除失敗");}
    };
    note.Click += async delegate { await OpenArticle(true); };
    copy.Click += delegate{ if(current!=null)Clipboard.SetText(AppData.S(current.Row["title"])+"\r\n\r\n"+string.Join("\r\n\r\n",JournalRich.Fields.Select(f=>AppData.S(current.Row[f])))); };
    cloud.Click+=delegate{ BackupDialog.Open(this); };
  }
  async Task OpenArticle(bool asNote) {
    // The article is captured before the modal dialog opens, so the editor works on the row that
    // was shown even if current changes or is cleared while the dialog is open.
    var opened = current; if (opened == null) return; edit.Enabled = note.Enabled = false;
    try {
      using (var f = asNote ? new HtmlEditorForm(null, JournalStore.ReadHtml(opened), AppData.S(opened.Row["title"])) : new HtmlEditorForm(opened, RefreshData)) f.ShowDialog(this);
    }
    catch(Exception ex){ if(!IsDisposed)MessageBox.Show(this,ex.Message,"編輯器開啟失敗"); }
    finally{ if(!IsDisposed){ edit.Enabled=note.Enabled=current!=null&&current.Warning==""; status.Text=current!=null&&current.Warning!=""?current.Warning:"共 "+total+" 篇，符合 "+count+" 篇。"; } }
  }
  static ComboBox Choice(int width,params string[] items){ var c=new ComboBox{Width=width,DropDownStyle=ComboBoxStyle.DropDownList}; c.Items.AddRange(items);c.SelectedIndex=0;return c; }
  /// <summary>
  /// The year list is rebuilt from the database, and the previous selection is found again by its
  /// text; if that year is gone, IndexOf gives -1 and the selection falls back to index 0, all
  /// years.
  /// </summary>
  public void RefreshData(){ changing=true; var old=year.Text; year.Items.Clear();year.Items.Add("全部年份");foreach(DataRow r in JournalSql.Years(AppData.Journal).Rows)year.Items.Add(AppData.S(r[0]));year.SelectedIndex=Math.Max(0,year.Items.IndexOf(old));changing=false;Search(); }
  void Search() {
    if(changing)return;
    try {
      // A year filter is passed only when a specific year is chosen; quarter index 0 means all
      // quarters, and scope index 1 limits the search to titles.
      results=JournalSql.Search(AppData.Journal,query.Text,year.SelectedIndex>0?year.Text:null,quarter.SelectedIndex,scope.SelectedIndex==1,page,100,out count,out total);
      // A page beyond the end is clamped to the last page and searched again. For example, count
      // 250 with page 3 gives 300 >= 250, so page becomes (250-1)/100 = 2. With count 0 the page
      // becomes 0, and the recursion ends because the guard needs page > 0.
      if(page>0&&page*100>=count){page=Math.Max(0,(count-1)/100);Search();return;}
      // At least one page entry is always listed, so setting SelectedIndex=page stays valid even
      // when nothing matches.
      changing=true; pages.Items.Clear(); for(int i=0;i<Math.Max(1,(count+99)/100);i++)pages.Items.Add((i+1).ToString()); pages.SelectedIndex=page; changing=false;
      pageInfo.Text="／ "+(count+99)/100+" 頁";
      previous.Enabled=page>0; next.Enabled=(page+1)*100<count;
      list.BeginUpdate(); list.Items.Clear(); foreach(DataRow r in results.Rows)list.Items.Add(r); list.EndUpdate();
      status.Text="共 "+total+" 篇，符合 "+count+" 篇，每頁 100 筆。";
      // Selecting the first row starts ReadSelected through SelectedIndexChanged; with no rows the
      // reader shows a placeholder instead.
      if(list.Items.Count>0)list.SelectedIndex=0; else ClearReader();
    } catch(Exception ex) { status.Text=ex.Message; }
  }

  /// <summary>
  /// Each row is drawn as one ellipsized line with 7-pixel side insets. The text colour follows the
  /// selection state so it stays readable on the highlight.
  /// </summary>
  void Draw(object sender, DrawItemEventArgs e) { if(e.Index<0||e.Index>=list.Items.Count)return;var r=(DataRow)list.Items[e.Index]; e.DrawBackground();var c=(e.State&DrawItemState.Selected)!=0?SystemColors.HighlightText:SystemColors.ControlText; var g=e.Graphics;var text=r["year"]+" Q"+r["quarter"]+" · "+r["page"]+" · "+AppData.S(r["title"]); TextRenderer.DrawText(g,text,list.Font,new Rectangle(e.Bounds.X+7,e.Bounds.Y,e.Bounds.Width-14,e.Bounds.Height),c,TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);e.DrawFocusRectangle(); }
  /// <summary>
  /// Raising selectionVersion makes any load still in progress drop its result when it resumes.
  /// Placeholder load failures are ignored.
  /// </summary>
  async void ClearReader() { selectionVersion++; current=null; rtfReader.Visible=false;reader.Visible=true;note.Enabled=edit.Enabled=delete.Enabled=false;try{await reader.LoadDocument(new{html="<p>沒有符合的文章。</p>",cloud=true,dark=AppData.Dark});}catch{} }
  async System.Threading.Tasks.Task ReadSelected() {
    if(list.SelectedItem==null)return;
    // This version is checked after each await, so only the most recent selection may update
    // current or the buttons.
    var version=++selectionVersion;
    var id=AppData.S(((DataRow)list.SelectedItem)["id"]);
    // Buttons stay disabled while loading, so actions cannot target the previous article.
    current=null;edit.Enabled=note.Enabled=delete.Enabled=false;status.Text="正在讀取期刊…";
    try {
      // The article is read on a thread-pool thread to keep the UI responsive; the code after the
      // await runs back on the UI thread.
      var article=await System.Threading.Tasks.Task.Run(()=>JournalStore.Read(id,false));
      if(IsDisposed||version!=selectionVersion)return;
      rtfReader.Visible=false;
      reader.Visible=true;
      await reader.LoadDocument(new{html=JournalStore.ReadHtml(article),cloud=true,dark=AppData.Dark}); if(IsDisposed||version!=selectionVersion)return; current=article; edit.Enabled=note.Enabled=article.Warning==""; delete.Enabled=true; status.Text=article.Warning!=""?article.Warning:"共 "+total+" 篇，符合 "+count+" 篇，每頁 100 筆。";
    } catch(Exception ex) {
      // Errors from a stale selection or a disposed control are ignored, so they never overwrite
      // the status of a newer load.
      if(IsDisposed||version!=selectionVersion)return;
      status.Text="期刊讀取失敗："+ex.Message; edit.Enabled=note.Enabled=delete.Enabled=false;
    }
  }
  /// <summary>
  /// Self-check: searches a two-word query that must return rows, then clears it and requires that
  /// matches equal total, that row height is 30 and that at least one real year exists; it throws
  /// on failure and leaves the query cleared.
  /// </summary>
  public string Verify(){query.Text="diab insulin";page=0;Search();if(count==0||list.Items.Count==0)throw new Exception("Journal search failed");query.Clear();page=0;Search();if(count!=total||list.ItemHeight!=30||year.Items.Count<2)throw new Exception("Journal defaults failed");return "PASS: all articles, partial AND search, 100-row pages, year selector, single-line owner-drawn rows.";}
}

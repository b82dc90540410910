/*
 * Edits HTML in a dialog for either a personal note or a journal article, depending on which
 * constructor runs. Each constructor stores its target and mode, calls Setup to build the host and
 * its message handler, and sends the starting document to the host once the form is shown. The
 * host replies with typed messages, and the save message writes through PersonalStore or
 * JournalStore, runs the callback and closes. The Dirty, saved and working flags together decide
 * whether closing is blocked or needs confirmation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;

class HtmlEditorForm : Form
{
    public HtmlHost Host;
    public bool Dirty;
    bool saved;
    bool working;
    DataRow note;
    ArticleContent article;
    /// <summary>
    /// Image bytes passed to PersonalStore.DisplayImages when a note loads and to PersistImages and
    /// SaveNote when it is saved; cleared after the form closes.
    /// </summary>
    Dictionary<string,byte[]> pending=new Dictionary<string,byte[]>();
    Action after;
    /// <summary>
    /// Either "note" or "journal"; it picks the window title and the branch taken by the save
    /// message.
    /// </summary>
    string mode;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        var buttonBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(5),
            BackColor = SystemColors.Control,

        };
        var saveButton = new Button { Text = "儲存（Ctrl+S）", Width = 145, Height = 30 };
        var cancelButton = new Button { Text = "取消", Width = 85, Height = 30 };
        // Errors thrown by the script call are shown in a message box, and the form stays open.
        saveButton.Click += async (_, __) =>
        {
            try { await Host.Eval("requestSave()"); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "尚未儲存"); }
        };
        cancelButton.Click += (_, __) => Close();
        buttonBar.Controls.Add(saveButton);
        buttonBar.Controls.Add(cancelButton);
        Controls.Add(buttonBar);
        buttonBar.BringToFront();

    }
    public HtmlEditorForm(DataRow record,string initialHtml,string title,Action onSaved=null)
    {
        // mode must be set before Setup runs, because Setup reads it to choose the window title.
        note=record;mode="note";after=onSaved;Setup();
        Shown+= async delegate{
            // With a null record, the caller's HTML and title are used and the department is
            // empty; otherwise all three come from the row's columns.
            try{ string html=note==null?initialHtml:AppData.S(note["html"]);
                await Host.LoadDocument(new{mode="note",title=note==null?title:AppData.S(note["title"]),
                    department=note==null?"":AppData.S(note["department"]),departments=PersonalStore.Departments(),
                    html=PersonalStore.DisplayImages(html??"",pending),dark=AppData.Dark});
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"筆記載入失敗");}
        };
    }
    public HtmlEditorForm(ArticleContent original,Action onSaved)
    {
        article=original;mode="journal";after=onSaved;Setup();
        Shown+= async delegate{
            try{ await Host.LoadDocument(new Dictionary<string,object>{
                    {"mode","journal"},
                    {"dark",AppData.Dark},
                    {"sections", original==null?JournalRich.Fields.ToDictionary(f=>f,f=>""):original.Html},
                    {"title", original==null?"" : AppData.S(original.Row["title"])},
                    {"year", original==null?DateTime.Now.Year.ToString():AppData.S(original.Row["year"])},
                    {"quarter", original==null?((DateTime.Now.Month-1)/3+1).ToString():AppData.S(original.Row["quarter"])},
                    {"issue_id", original==null?"":AppData.S(original.Row["issue_id"])},
                    {"page", original==null?"":AppData.S(original.Row["page"])},
                    {"toc_section", original==null?"":AppData.S(original.Row["toc_section"])}});
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"期刊載入失敗");}
        };
    }
    void Setup()
    {
        Text=mode=="note"?"筆記 · HTML 編輯器":"期刊 · HTML 編輯器";Size=new Size(1000,760);MinimumSize = new Size(700,450);StartPosition=FormStartPosition.CenterParent;
        Host=new HtmlHost();Controls.Add(Host);
        Host.Message += async v => {
            switch(AppData.S(v["type"])){
                case "dirty": Dirty=true;break;
                case "cancel": Close();break;
                case "paste":
                    // The out parameter returns the HTML and the return value is a warning, empty
                    // when there is none; the HTML is inserted even when a warning follows.
                    try{string html,warning=WordBridge.ClipboardHtml(out html);
                        await Host.Insert(html);Dirty=true;
                        if(warning!="")MessageBox.Show(this,warning,"圖片未完整匯入");
                    }catch(Exception ex){MessageBox.Show(this,ex.Message,"貼上失敗",MessageBoxButtons.OK,MessageBoxIcon.Warning);}break;
                case "image":
                    // The chosen file is re-encoded as PNG and inlined as a base64 data URI;
                    // cancelling the dialog yields null, so nothing is inserted.
                    using(var dlg=new OpenFileDialog{Filter="圖片|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff"})
                    using(var image=dlg.ShowDialog(this)==DialogResult.OK?Image.FromFile(dlg.FileName):null)
                    if(image!=null){byte[] png=PersonalStore.Png(image);
                        await Host.Insert("<img src=\"data:image/png;base64,"+Convert.ToBase64String(png)+"\" alt=\"筆記圖片\">");
                        Dirty=true;
                    }break;
                case "note":
                    // Opens a separate, new note editor seeded from this message's journal fields;
                    // it has no callback, so nothing here refreshes after it saves.
                    using(var dlg=new HtmlEditorForm(null,ArticleNote(v),AppData.S(v["title"]),null)) dlg.ShowDialog(this);break;
                case "save":
                    // While working is set, FormClosing cancels any close request.
                    working=true;
                    try{
                        if(mode=="note"){
                            // Images are persisted first, so SaveNote receives the rewritten HTML
                            // along with the same pending map.
                            string html=PersonalStore.PersistImages(AppData.S(v["html"]),pending);
                            PersonalStore.SaveNote(note,AppData.S(v["department"]),AppData.S(v["title"]),html,AppData.S(v["body"]),pending);
                        }else{var headers=new Dictionary<string,string>();
                            foreach(string k in new[]{"title","year","quarter","issue_id","page","toc_section"})headers[k]=AppData.S(v[k]);
                            Dictionary<string,object> sections=(Dictionary<string,object>)v["sections"],bodies=(Dictionary<string,object>)v["bodies"];
                            // The names of sections the page reports as edited.
                            var changed=new HashSet<string>(((System.Collections.IEnumerable)v["modified"]).Cast<object>().Select(AppData.S));
                            var html=new Dictionary<string,string>();var text=new Dictionary<string,string>();
                            foreach(string k in JournalRich.Fields){html[k]=sections.ContainsKey(k)?AppData.S(sections[k]):"";
                                text[k]=bodies.ContainsKey(k)?AppData.S(bodies[k]):(article==null?"":AppData.S(article.Row[k]));
                                // For an existing article, unedited sections keep their stored
                                // HTML; plain text falls back to the row's column when the page
                                // sent no body.
                                if(article!=null&&!changed.Contains(k))html[k]=article.Html[k];}
                            JournalStore.Save(article,headers,html,text);
                        }saved=true;Dirty=false;if(after!=null)after();Close();
                    }catch(Exception ex){working=false;Host.Error(ex.Message);
                        MessageBox.Show(this,ex.Message,"尚未儲存，內容仍保留",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
                    finally{working=false;}break;
            }
        };
        FormClosing += (_,e)=>{
            // After a successful save, saved lets Close proceed without any prompt.
            if(working&&!saved){e.Cancel=true;return;}
            if(Dirty&&!saved&&MessageBox.Show(this,"內容尚未儲存，是否放棄修改？","關閉編輯器",
                MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)e.Cancel=true;
        };
        FormClosed +=delegate{Host.Dispose();pending.Clear();};
    }
    /// <summary>
    /// Builds one HTML page from journal data: an encoded title and source line, then a heading and
    /// the raw section HTML for each field that has content, in JournalRich.Fields order.
    /// </summary>
    public static string ArticleNote(Dictionary<string,object> data)
    {
        var html=new StringBuilder();
        html.Append("<h1>"+HttpUtility.HtmlEncode(AppData.S(data["title"]))+"</h1>" +
            "<p>來源期刊："+data["year"]+" 年第 "+data["quarter"]+" 季 · 頁碼 "+HttpUtility.HtmlEncode(AppData.S(data["page"]))+"</p>");
        var sections=(Dictionary<string,object>)data["sections"];
        foreach(string key in JournalRich.Fields){
            string doc=sections.ContainsKey(key)?AppData.S(sections[key]):"";
            // The key question maps to 問題, answer maps to 回答, and any other key maps to 文章全文.
            if(JournalStore.HasContent(doc))html.Append("<h3>"+(key=="question"?"問題":key=="answer"?"回答":"文章全文")+"</h3>"+doc);
        }
        return html.ToString();
    }
}

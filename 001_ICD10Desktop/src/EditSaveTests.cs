/*
 * Runs an end-to-end check of journal editing against the data folder `root` and writes PASS or
 * FAIL lines to `report` as UTF-8. It opens the legacy RTF editor on a first-quarter 2026 article
 * that contains a table, appends text, clicks save, and rereads the record. It then checks that
 * empty and stale saves are refused and that a new HTML article keeps its table. Any exception
 * sets exit code 1.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Windows.Forms; using System.Text;
internal static class EditSaveTests {
    /// <summary>
    /// Pre-order depth-first walk, so controls are found however deeply the layout nests them.
    /// </summary>
    static IEnumerable<Control> Descendants(Control root){ foreach(Control c in root.Controls){ yield return c; foreach(Control d in Descendants(c)) yield return d; } }
    /// <summary>
    /// Root is set before Db and Init so every database path resolves inside the test folder.
    /// </summary>
    public static void Run(string root,string report){ var sb=new StringBuilder(); try{AppData.Root=Path.GetFullPath(root); Program.Db=Path.Combine(AppData.Root,"ICD10_CM.db");AppData.Init();
    // If no article matches, `Rows[0]` throws and the run reports FAIL.
    string id; using(var db=new SqliteDb(AppData.Journal)) id=AppData.S(db.Query("SELECT a.id FROM journal_article a JOIN journal_format f ON f.id=a.id WHERE a.year=2026 AND a.quarter=1 AND f.rtf LIKE '%\\trowd%' LIMIT 1",new object[0]).Rows[0][0]);
    // Copies the pre-edit RTF so later comparisons use the text as it was before the save.
    var original=JournalStore.Read(id,false); bool saved=false; var baseline=new Dictionary<string,string>(original.Rtf);
    // The callback sets `saved`, which proves the click reached `SaveRtf`.
    using(var editor=new LegacyJournalEditor(JournalStore.RtfRecord(original), values=>{JournalStore.SaveRtf(original,values);saved=true;return true;}))
    { editor.Show();System.Windows.Forms.Application.DoEvents(); var save=Descendants(editor).OfType<Button>().Single(b=>b.Text=="儲存");
      // The button counts as visible only if its bottom edge is inside the editor's client area on
      // screen.
      if(!save.Visible || save.RectangleToScreen(save.ClientRectangle).Bottom>editor.RectangleToScreen(editor.ClientRectangle).Bottom) throw new Exception("Save button not visible");
      sb.AppendLine("PASS: native RTF editor opens directly; save button visible");
      // An empty selection at the end followed by assigning `SelectedText` appends text without
      // replacing anything.
      var tabs=Descendants(editor).OfType<TabControl>().Single(); tabs.SelectedIndex=2; var t=Descendants(tabs.TabPages[2]).OfType<RichTextBox>().Single(); t.Select(t.TextLength,0); t.SelectedText="\r\n編輯存檔驗收"; save.PerformClick(); System.Windows.Forms.Application.DoEvents();}
    if(!saved) throw new Exception("Save not invoked"); var after=JournalStore.Read(id,false);
    if(!AppData.S(after.Row["article"]).Contains("編輯存檔驗收")) throw new Exception("Text did not persist"); foreach(var p in new[]{"question","answer"})if(after.Rtf[p]!=baseline[p]) throw new Exception("Untouched raw RTF changed");
    // Extra rows are allowed; fewer `\trowd` markers means a table was lost.
    int oldRows=System.Text.RegularExpressions.Regex.Matches(baseline["article"],@"\\trowd\b").Count; int newRows=System.Text.RegularExpressions.Regex.Matches(after.Rtf["article"],@"\\trowd\b").Count; if(newRows<oldRows) throw new Exception("Table rows lost");
    sb.AppendLine("PASS: clicking save persists edit and tables; untouched RTF preserved");
    bool reject=false;try{JournalStore.SaveRtf(original,new Dictionary<string,string>());}catch{reject=true;} if(!reject) throw new Exception("Empty save not rejected");
    // The form is rebuilt from `original`, which was read before the save, so it represents a
    // stale revision.
    var form=new Dictionary<string,string>(); foreach(var k in new[]{"title","year","quarter","issue_id","page","toc_section"}) form[k]=AppData.S(original.Row[k]); foreach(var f in JournalRich.Fields){form[f]=AppData.S(original.Row[f]);form[f+"_rtf"]=baseline[f];}
    reject=false; try{JournalStore.SaveRtf(original,form);}catch(Exception x){reject=x.Message.Contains("其他");} if(!reject) throw new Exception("Stale edit not rejected"); sb.AppendLine("PASS: stale revision rejected");
    // A null id makes `Save` create a new article; only the article field gets content.
    var html=JournalRich.Fields.ToDictionary(f=>f,f=>f=="article"?"<table><tr><td>HTML存檔</td></tr></table>":""); var pt=JournalRich.Fields.ToDictionary(f=>f,f=>f=="article"?"HTML存檔":""); var newForm=new Dictionary<string,string>{{"title","HTML存檔驗收"},{"year","2026"},{"quarter","1"},{"issue_id","2026_Q1"},{"page","1"},{"toc_section","測試"}}; string newId=JournalStore.Save(null,newForm,html,pt); var loaded=JournalStore.Read(newId,false); if(loaded.Html["article"]!=html["article"]) throw new Exception("HTML table did not persist"); sb.AppendLine("PASS: HTML journal saves table without Word conversion");
    }catch(Exception e){sb.AppendLine("FAIL: "+e);Environment.ExitCode=1;} File.WriteAllText(report,sb.ToString(),Encoding.UTF8);}
}

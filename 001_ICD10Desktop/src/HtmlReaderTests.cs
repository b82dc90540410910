/*
 * Runs an end-to-end check of reading journal HTML against the data under a given root. It reads
 * up to 100 of the newest journal articles and counts the HTML tables in each rich field. It then
 * checks that the journal database fingerprint did not change, and builds a fixed three-section
 * article to test the generated section headings. Next it opens a form hosting HtmlHost to confirm
 * in the live WebView that a real table renders, the editor is read-only, the toolbar is hidden
 * and the headings survive. Each result line goes into one StringBuilder that is written to the
 * report file, and any failure sets exit code 1.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal static class HtmlReaderTests
{
    public static void Run(string root, string report)
    {
        var output = new StringBuilder();
        ArticleContent sample = null;
        try
        {
            // The root gets a trailing separator, and Program.Db is moved under the same root so
            // that Init works against the tested folder instead of the executable's folder.
            AppData.Root = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            Program.Db = Path.Combine(AppData.Root, "ICD10_CM.db");
            AppData.Init();
            // This fingerprint is taken before any read, so the comparison after the loop can
            // detect a read that wrote to the journal database.
            string before = JournalStorage.Fingerprint(AppData.Journal);
            int articles = 0, tables = 0;
            var clock = Stopwatch.StartNew();
            using (var db = new SqliteDb(AppData.Journal))
            foreach (DataRow row in db.Query("SELECT id FROM journal_article ORDER BY year DESC,quarter DESC LIMIT 100").Rows)
            {
                var content = JournalStore.Read(AppData.S(row[0]), false);
                articles++;
                foreach (string field in JournalRich.Fields)
                {
                    int count = System.Text.RegularExpressions.Regex.Matches(content.Html[field],"<table\\b",System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
                    tables += count;
                    // The first article with at least one table becomes the sample, and later
                    // articles never replace it; the WebView check renders this sample.
                    if (count > 0 && sample == null) sample = content;
                }
            }
            if (sample == null) throw new Exception("No real journal table rendered");
            if (before != JournalStorage.Fingerprint(AppData.Journal)) throw new Exception("Read modified journal database");
            output.AppendLine("PASS: " + articles + " articles converted offline; " + tables + " HTML tables; " + clock.ElapsedMilliseconds + " ms; original database unchanged");
            // This reuses the sample's Row but replaces its Html with three fixed fields, so the
            // heading check does not depend on real article content.
            var browserContent=new ArticleContent{Row=sample.Row,Html=new System.Collections.Generic.Dictionary<string,string>{{"question","<p>問題測試</p>"},{"answer","<p>回答測試</p>"},{"article","<table><tr><td>文章測試</td></tr></table>"}}};
            string headings=JournalStore.ReadHtml(browserContent);
            if(!new[]{"問題","回答","文章全文"}.All(h=>headings.Contains("<h3>"+h+"</h3>"))) throw new Exception("Missing headings");
            output.AppendLine("PASS: question, answer and article section headings");
            using(var window=new Form{Text="期刊 HTML 閱讀驗收",Size=new Size(1000,740)})
            {
            var host=new HtmlHost();window.Controls.Add(host);
            // The browser work runs in the Shown handler, inside the message loop that
            // Application.Run starts below; its finally always writes the report and closes the
            // window, which ends that loop.
            window.Shown+=async delegate{try{await host.LoadDocument((JournalStore.ReadHtml(sample),true,false));
                // The script returns counts of tables, cells and h3 elements, editability, toolbar
                // visibility and text length; "visible" needs a first table whose rendered height
                // is above zero.
                var state=AppData.Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(await host.Eval("(()=>{let e=document.getElementById('editor'),t=e.querySelector('table');return {tables:e.querySelectorAll('table').length,cells:e.querySelectorAll('td,th').length,editable:e.isContentEditable,tools:!document.querySelector('header').hidden,visible:!!t&&t.getBoundingClientRect().height>0,heading:e.querySelectorAll('h3').length,text:e.innerText.length}})()"));
                if(Convert.ToInt32(state["tables"])<1 || Convert.ToInt32(state["cells"])<1 || !Convert.ToBoolean(state["visible"])) throw new Exception("Actual WebView table invisible");
                if(Convert.ToBoolean(state["editable"]) || Convert.ToBoolean(state["tools"])) throw new Exception("Reader editable");
                if(Convert.ToInt32(state["heading"])<1) throw new Exception("Browser section label absent");
                output.AppendLine("PASS: actual WebView renders table and section headings; read-only; editing toolbar hidden");
                await host.LoadDocument((headings,true,false));
                string html=await host.Eval("Array.from(editor.querySelectorAll('h3')).map(n=>n.textContent).join(',')");
                if(!new[]{"問題","回答","文章全文"}.All(html.Contains)) throw new Exception("Browser lost section headings");
                // A PNG preview of the rendered headings page is saved beside the data for manual
                // inspection.
                using(var image=File.Create(Path.Combine(AppData.Root,"html-reader-preview.png")))await host.View.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,image);
                output.AppendLine("PASS: all three section labels visible in browser");
            }catch(Exception ex){output.AppendLine("FAIL: "+ex);Environment.ExitCode=1;}finally{File.WriteAllText(report,output.ToString(),Encoding.UTF8);window.Close();}};
            // This blocks until the Shown handler closes the window. The outer catch below only
            // sees failures raised before this point, because the handler catches its own.
            Application.Run(window);
            }
        }
        catch (Exception ex) { output.AppendLine("FAIL: " + ex); File.WriteAllText(report, output.ToString(), Encoding.UTF8); Environment.ExitCode = 1; }
    }
}

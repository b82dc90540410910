/*
 * Runs an end-to-end check of the notes reader and writes PASS or FAIL lines to the report file.
 * It points the app data at the given root, saves an HTML note with an embedded PNG, and takes a
 * fingerprint of the personal store. It then opens PersonalView in a form and, once the form is
 * shown, selects and reads the note through private members. Finally it inspects the rendered page
 * via script and checks that reading left the store unchanged. Any failure sets the exit code to
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Data;

internal static class NotesReaderTests
{
    public static void Run(string root, string report)
    {
        var output = new System.Text.StringBuilder();
        try
        {
            long noteId;
            string fingerprint;
            // The root is made absolute and given a trailing separator; Root and Db are both
            // assigned before Init runs.
            AppData.Root = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            Program.Db = Path.Combine(AppData.Root, "ICD10_CM.db");
            AppData.Init();

            byte[] png;
            // A 24x24 solid blue bitmap is encoded to PNG, and the hash of those bytes becomes the
            // image's key.
            using (var bmp = new Bitmap(24, 24)) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue); png = PersonalStore.Png(bmp); }
            string hash = AppData.Hash(png);
            string title = "HTML筆記驗收 " + Guid.NewGuid().ToString("N");
            // The img src is 'note-image:' plus the hash, matching the dictionary key passed to
            // SaveNote; the colspan=2 cell, strong and em are what the later DOM check looks for.
            string html = "<p><strong>粗體中文</strong> <em>斜體</em> <span style='color:#c00000'>紅色</span></p><table><tr><td colspan='2'>合併儲存格</td></tr><tr><td>甲</td><td>乙</td></tr></table><img src='note-image:" + hash + "' alt='筆記圖片'>";
            noteId = PersonalStore.SaveNote(null,"驗收",title,html,"筆記HTML測試", new Dictionary<string,byte[]>{{hash,png}});
            // The fingerprint is taken after the save, so any later difference can only come from
            // reading.
            fingerprint = JournalStorage.Fingerprint(AppData.Personal);

            using (var form = new Form { Text = "筆記 HTML 閱讀驗收", Size = new Size(1200, 800) })
            {
                var view = new PersonalView(true);
                form.Controls.Add(view);
                // The checks run in Shown so the view and its HTML host exist; the finally block
                // closes the form, which ends Application.Run.
                form.Shown += async (_, __) =>
                {
                    try
                    {
                        // Reflection reaches the private grid; making the row whose id equals
                        // noteId current selects the note that ReadNote then opens.
                        var grid = (DataGridView)typeof(PersonalView).GetField("grid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
                        foreach (DataGridViewRow r in grid.Rows)
                            if (Convert.ToInt64(((DataRowView)r.DataBoundItem)["id"]) == noteId) { grid.CurrentCell = r.Cells["title"]; break; }
                        await (Task)typeof(PersonalView).GetMethod("ReadNote", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, null);
                        var reader = (HtmlHost)typeof(PersonalView).GetField("noteReader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
                        // This resolves at once if there is no image or it is already complete,
                        // and otherwise waits for onload, so naturalWidth is valid below.
                        await reader.Eval("new Promise(resolve=>{let i=document.querySelector('#editor img');if(!i||i.complete)resolve(true);else i.onload=()=>resolve(true)})");
                        // tools is true when the header is not hidden, so a visible editing
                        // toolbar fails the read-only check.
                        var info = AppData.Json.Deserialize<Dictionary<string,object>>(await reader.Eval("(()=>{let e=editor,i=e.querySelector('img');return {table:e.querySelectorAll('table').length,merged:!!e.querySelector('td[colspan=\"2\"]'),image:!!i&&i.naturalWidth>0,bold:!!e.querySelector('strong'),italic:!!e.querySelector('em'),editable:e.isContentEditable,tools:!document.querySelector('header').hidden}})()"));
                        if (Convert.ToInt32(info["table"]) != 1 || !Convert.ToBoolean(info["merged"]) || !Convert.ToBoolean(info["image"]) || !Convert.ToBoolean(info["bold"]) || !Convert.ToBoolean(info["italic"])) throw new Exception("Note formatting missing");
                        if (Convert.ToBoolean(info["editable"]) || Convert.ToBoolean(info["tools"])) throw new Exception("Note reader editable");
                        if (fingerprint != JournalStorage.Fingerprint(AppData.Personal)) throw new Exception("Reading modified personal DB");
                        using (var stream = File.Create(Path.Combine(AppData.Root, "notes-html-preview.png"))) await reader.View.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                        output.AppendLine("PASS: selecting a note displays HTML in the actual notes pane");
                        output.AppendLine("PASS: table, merged cells, PNG image, bold and italic preserved");
                        output.AppendLine("PASS: read-only; editing toolbar hidden; original DB unchanged by reading");
                    }
                    catch (Exception ex) { output.AppendLine("FAIL: " + ex); Environment.ExitCode = 1; }
                    finally { File.WriteAllText(report, output.ToString(), System.Text.Encoding.UTF8); form.Close(); }
                };
                Application.Run(form);
            }
        }
        catch (Exception ex) { File.WriteAllText(report, output + "FAIL: " + ex, System.Text.Encoding.UTF8); Environment.ExitCode = 1; }
    }
}

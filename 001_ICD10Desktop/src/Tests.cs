/*
 * Self-test that exercises the data layer and the main window, then writes a text report to the
 * given output path. It first requires every search spec to return rows for an empty query. It
 * then probes the first spec with a dotless code, Chinese and English terms and a quoted SQL-like
 * string, and checks the detail text and the index hierarchy. Next it shows a MainForm, runs each
 * tab's own verification and saves a screenshot. Any exception turns the report into a FAIL line
 * and sets the process exit code to 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

internal static class Tests
{
    public static void Run(string output)
    {
        var log = new System.Text.StringBuilder();
        try
        {
            foreach (var spec in MainForm.Specs)
            {
                // An empty query is expected to list the whole table, so zero rows means that
                // table has no data.
                var rows = spec.Find("", false);
                if (rows.Rows.Count == 0) throw new Exception(spec.Title + " no data");
                log.AppendLine(spec.Title + ": " + rows.Rows.Count);
            }
            if (MainForm.Specs[0].Find("E119", true).Rows.Count == 0) throw new Exception("prefix failed");
            if (MainForm.Specs[0].Find("結核", false).Rows.Count == 0) throw new Exception("Chinese failed");
            if (MainForm.Specs[0].Find("diabetes", false).Rows.Count == 0) throw new Exception("English failed");
            // This text must match nothing; any hit fails with the message about parameter
            // handling.
            if (MainForm.Specs[0].Find("' OR 1=1 --", false).Rows.Count != 0) throw new Exception("parameter failed");
            var detail = MainForm.Describe("E11.9", true);
            if (!detail.Contains("E11.9") || detail.Length < 50) throw new Exception("detail failed");
            var cnt = Program.Query("SELECT TOP 1 [ParentID] FROM ICD10_idx WHERE [ParentID]>0");
            if (cnt.Rows.Count == 0) throw new Exception("hierarchy failed");
            using (var form = new MainForm())
            {
                form.Show();
                // Pumps pending window messages so the shown form is laid out before its tabs are
                // driven.
                Application.DoEvents();
                foreach (Control c in form.Controls)
                {
                    var tabs = c as TabControl;
                    if (tabs == null) continue;
                    for (var i = 0; i < tabs.TabPages.Count; i++)
                    {
                        tabs.SelectedIndex = i;
                        // Only the first control on each page is checked; any type not matched
                        // below is cast to SearchView, and a failed cast fails the run.
                        var view = tabs.TabPages[i].Controls[0];
                        if (view is CodeMaintenanceView) ((CodeMaintenanceView)view).Preview();
                        else if (view is JournalView) ((JournalView)view).Verify();
                        else if (view is IndexView) ((IndexView)view).VerifyView(i == 1 ? "Diabetes" : "Accident");
                        else ((SearchView)view).VerifyView(i == 0 ? "E11.9" : "");
                        Application.DoEvents();
                    }
                    tabs.SelectedIndex = 4;
                }
                Application.DoEvents();
                using (var image = new System.Drawing.Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    // The preview is saved in the report's folder; GetFullPath lets a bare file
                    // name resolve against the working directory.
                    image.Save(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "desktop-preview.png"));
                }
                form.Close();
            }
            log.AppendLine("PASS: all six tables, Chinese, English, dotless prefix, parameter handling, detail; diagnosis/external Index root lookup, keyword lookup, filtered branches and complete matching paths, collapsed result tree, manual expansion, empty-result clearing, A-Z reset, code details; neoplasm/drug Index lookup; two-keyword AND, ancestor paths, reversed keyword order, missing keyword, either field alone; complete/incomplete status, complete descendant choices, selection update, unknown-code handling, selection reset; neoplasm/drug individual cell selection, full child selection and detail update, cleared selection on non-code cells; parent-to-Index synchronization, no-parent name fallback, preserved table on selection; form rendering.");
        }
        catch (Exception ex) { log.AppendLine("FAIL: " + ex); Environment.ExitCode = 1; }
        // This runs after the catch, so the report is saved whether the run passed or failed.
        File.WriteAllText(output, log.ToString(), System.Text.Encoding.UTF8);
    }
}

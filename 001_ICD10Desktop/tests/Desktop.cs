/*
 * Test helpers meant to run on the UI thread. FreshData copies the data files and the DRG program
 * into a new temp folder and points AppData.Root and Program.Db at it, and Open builds MainForm on
 * that copy. The remaining helpers reach private fields by reflection, pump the message loop until
 * a condition holds, answer modal windows from a timer, and start the built program under mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// Helpers: a fresh copy of the program folder's data for each test, and the
// main window as Program.Main builds it.
static class Desktop
{
    /// <summary>
    /// Folder beside the test assembly that holds the built program and its data files.
    /// </summary>
    public static readonly string Program = Path.Combine(Path.GetDirectoryName(typeof(Desktop).Assembly.Location), "program");

    public static string FreshData()
    {
        string root = Path.Combine(Path.GetTempPath(), "icd10-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        foreach (string file in new[] { "ICD10_CM.db", "ICD10_PCS.db", "journal_article.xml", "cc_list.txt" })
            File.Copy(Path.Combine(Program, file), Path.Combine(root, file));
        Directory.CreateDirectory(Path.Combine(root, "DRGSimulator"));
        File.Copy(Path.Combine(Program, "DRGSimulator", "DRGSimulator.exe"), Path.Combine(root, "DRGSimulator", "DRGSimulator.exe"));
        // The paths are set before AppData.Init and IcdSql.Ensure run, so both of them work on the
        // copy.
        AppData.Root = root;
        global::Program.Db = Path.Combine(root, "ICD10_CM.db");
        AppData.Init();
        IcdSql.Ensure(global::Program.Db);
        return root;
    }

    public static MainForm Open()
    {
        FreshData();
        var form = new MainForm();
        form.Show();
        // Because done is already true, this runs exactly one DoEvents, a 10 ms sleep and one more
        // DoEvents.
        Pump(() => true);
        return form;
    }

    public static T Field<T>(object owner, string name)
    {
        // Only instance non-public fields declared on the runtime type are searched; a wrong name
        // gives null and then a NullReferenceException.
        return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
    }

    public static T View<T>(MainForm form, string title) where T : Control
    {
        var tabs = form.Controls.OfType<WorkspaceTabs>().Single();
        // Single throws unless exactly one tab has this title; the returned view is the page's
        // first control.
        var page = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == title);
        tabs.SelectedTab = page;
        Pump(() => true);
        return (T)page.Controls[0];
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        // Walks depth-first, yielding each parent before its descendants, and enumerates lazily.
        foreach (Control child in root.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (T item in All<T>(child)) yield return item;
        }
    }

    // Answers the next window that matches (a dialog opened with ShowDialog, or a MessageBox) from inside its modal loop.
    public static void OnWindow(Func<Form, bool> match, Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The Windows Forms timer ticks on the UI thread, so it still fires while ShowDialog or
        // MessageBox runs its modal loop. It is stopped before answer so it acts once, and it
        // keeps polling forever if nothing matches.
        timer.Tick += delegate {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            if (form == null) return;
            timer.Stop(); timer.Dispose();
            answer(form);
        };
        timer.Start();
    }

    public static void Press(Control root, string text)
    {
        All<Button>(root).First(b => b.Text == text).PerformClick();
    }

    public static void Pump(Func<bool> done, int seconds = 20)
    {
        var timer = Stopwatch.StartNew();
        // At least one round always runs; after the deadline, one more DoEvents gives done a last
        // chance before the TimeoutException.
        do { Application.DoEvents(); Thread.Sleep(10); } while (!done() && timer.Elapsed.TotalSeconds < seconds);
        Application.DoEvents();
        if (!done()) throw new TimeoutException("UI did not finish in time");
    }

    public static void Type(TextBox box, string text)
    {
        box.Focus();
        box.Text = text;
        // Calling the protected OnKeyDown raises KeyDown with Enter, as if the user had pressed
        // it.
        box.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
    }

    public static string CopyProgram(params string[] leaveOut)
    {
        string folder = Path.Combine(Path.GetTempPath(), "icd10-program-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(Program, "*", SearchOption.AllDirectories))
        {
            // Files are left out by name alone, in any subfolder.
            if (leaveOut.Contains(Path.GetFileName(file))) continue;
            string target = Path.Combine(folder, file.Substring(Program.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return folder;
    }

    // The titles of the X windows on the display, once one of the wanted titles shows.
    public static string WaitForWindow(params string[] titles)
    {
        string windows = "";
        var timer = Stopwatch.StartNew();
        // Polls xwininfo every half second for up to 60 seconds and returns the last listing even
        // on timeout, so the caller's assertion can show it.
        while (!titles.Any(windows.Contains) && timer.Elapsed.TotalSeconds < 60)
        {
            Thread.Sleep(500);
            using (var list = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 }))
            {
                windows = list.StandardOutput.ReadToEnd();
                list.WaitForExit();
            }
        }
        return windows;
    }

    public static Process Run(string arguments, string folder)
    {
        // arguments are appended as given, so callers must quote paths themselves.
        return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "ICD10Desktop.exe") + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = folder });
    }
}

/*
 * Connects a DRG cart view to an external DRGSimulator process by exchanging JSON files in a
 * per-session directory. Register must be called with the view before anything else: most entry
 * points throw while it is null or disposed, and Busy/SessionDirectory only read the session. Send
 * and the buttons from Button validate CM or PCS codes and add them to the view, or handle OPEN
 * and CLOSE. Calculate starts the receiver process on demand, then writes a request into "in" and
 * polls "out" for the response with the same id. A semaphore allows one exchange at a time, and
 * "stop" and "busy" marker files in the session directory carry shutdown and activity state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using RtfPipe;

internal static class DrgBridge
{
    private static DrgView view;
    private static System.Diagnostics.Process receiver;
    private static string session;

    public static void Register(DrgView workspace)
    {
        view = workspace;
    }

    public static string SessionDirectory
    {
        get { return session; }
    }

    public static int ReceiverId
    {
        get { return receiver != null && !receiver.HasExited ? receiver.Id : 0; }
    }

    public static string Validate(string kind, string value)
    {
        // Null becomes empty, and the trimmed upper-case form is what callers receive and the cart
        // stores.
        var code = (value ?? "").Trim().ToUpperInvariant();
        if (kind == "CM")
        {
            // A CM code passes only when exactly one row matches and its Flag is non-null and
            // true.
            var table = Program.Query("SELECT code,Flag FROM ICD10_desc WHERE code=?", code);
            if (table.Rows.Count != 1 || table.Rows[0]["Flag"] == DBNull.Value ||
                !Convert.ToBoolean(table.Rows[0]["Flag"]))
                throw new Exception("請先選取完整 CM 代碼，再加入 DRG 檢覈。");
        }
        else if (kind == "PCS")
        {
            if (!Regex.IsMatch(code, @"^[0-9A-HJ-NP-Z]{7}$") || PcsStore.Read(code) == null)
                throw new Exception("請先選取完整七碼 PCS，再加入 DRG 檢覈。");
        }
        else throw new Exception("代碼類型不正確。");
        return code;
    }

    /// <summary>
    /// Serializes Calculate so only one receiver start and one file exchange run at a time.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    private static void EnsureReceiver()
    {
        if (view == null || view.IsDisposed)
            throw new Exception("DRG 主視窗分頁尚未準備完成。");
        // A live receiver is reused, but a pending stop marker means it is shutting down, so the
        // request is refused.
        if (receiver != null && !receiver.HasExited)
        {
            if (File.Exists(Path.Combine(session, "stop")))
                throw new Exception("DRG 視窗正準備關閉，請稍候再試。");
            return;
        }
        var exe = Path.Combine(AppData.Root, "DRGSimulator", "DRGSimulator.exe");
        if (!File.Exists(exe)) throw new Exception("找不到整合版 DRGSimulator。請保留完整程式資料夾。");
        // Each new receiver gets a fresh session directory, so files left by an exited process are
        // never read.
        session = Path.Combine(AppData.Root, ".drg-link", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(session, "in"));
        Directory.CreateDirectory(Path.Combine(session, "out"));
        var psi = new System.Diagnostics.ProcessStartInfo(exe,
            "--bridge-directory \"" + session + "\" --owner-pid " +
            System.Diagnostics.Process.GetCurrentProcess().Id +
            " --embed-parent " + view.ResultHandle.ToInt64());
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        receiver = System.Diagnostics.Process.Start(psi);
    }

    private sealed class CaseExchange
    {
        public string content;

        public Dictionary<string, object> Run()
        {
            string id = Guid.NewGuid().ToString("N");
            string request = Path.Combine(session, "in", id + ".json");
            string response = Path.Combine(session, "out", id + ".json");
            string temp = request + ".tmp";
            try
            {
                // Writing to a .tmp file and then moving it means the receiver never sees a
                // half-written request.
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                File.Move(temp, request);
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // Polls every 50 ms for up to 30 seconds, and stops early if the receiver process
                // has exited.
                while (timer.Elapsed.TotalSeconds < 30)
                {
                    if (File.Exists(response))
                    {
                        var result = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(response, Encoding.UTF8));
                        if (Convert.ToString(result["status"]) != "ok")
                            throw new Exception(Convert.ToString(result["message"]));
                        return result;
                    }
                    if (receiver.HasExited)
                        throw new Exception("DRG 未能啟動，購物車資料仍保留，請重新試算。");
                    System.Threading.Thread.Sleep(50);
                }
                throw new Exception("DRG 尚未完成載入。購物車資料仍保留，請稍後重新試算。");
            }
            finally
            {
                // Runs on success, error and timeout alike, and failed deletions are ignored.
                foreach (var file in new[] { request, response, temp })
                    try
                    {
                        if (File.Exists(file)) File.Delete(file);
                    }
                    catch
                    {
                    }
            }
        }
    }

    public static async Task<Dictionary<string, object>> Calculate(Dictionary<string, object> payload)
    {
        if (view == null || view.IsDisposed) throw new Exception("找不到 DRG 購物車。");
        // The result pane is shown before waiting on the gate, so it appears even while another
        // calculation holds it.
        view.ShowResult();
        await gate.WaitAsync();
        try
        {
            EnsureReceiver();
            var work = new CaseExchange();
            work.content = json.Serialize(new Dictionary<string, object>
            {
                { "kind", "CASE" },
                { "payload", payload }
            });
            // Run blocks with Sleep, so it runs on the thread pool to keep the caller's thread
            // free while polling.
            var result = await Task.Run<Dictionary<string, object>>(work.Run);
            // Reached only when the response status is "ok"; any other status throws its message.
            view.Loaded();
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    public static Button Button(string kind, Func<string> selected)
    {
        var button = new Button
        {
            Text = "加入 DRG 檢覈",
            AutoSize = true,
            Margin = new Padding(6, 3, 0, 0)
        };
        // Disables the button while sending and restores its previous Enabled state afterwards,
        // even after an error.
        Func<string, Task> add = async (role) =>
        {
            bool enabled = button.Enabled;
            button.Enabled = false;
            try
            {
                await Send(kind, selected(), role);
                button.Text = "已加入 DRG";
                // Reverts the label after 1200 ms; the timer stops and disposes itself on its
                // first tick.
                var reset = new Timer { Interval = 1200 };
                reset.Tick += delegate { reset.Stop(); reset.Dispose(); if (!button.IsDisposed) button.Text = "加入 DRG 檢覈"; };
                reset.Start();
            }
            catch (Exception error)
            {
                MessageBox.Show(button, error.Message, "加入 DRG 檢覈");
            }
            finally
            {
                if (!button.IsDisposed) button.Enabled = enabled;
            }
        };
        var tip = new ToolTip();
        tip.SetToolTip(button, kind == "CM"
            ? "只加入購物車，不啟動 DRG。首筆主診斷，其後次診斷；右鍵可指定角色。"
            : "只將完整 PCS 加入購物車；按開始試算才啟動 DRG。");
        button.Disposed += delegate { tip.Dispose(); };
        // A left click sends role "auto"; only CM buttons get the right-click menu with
        // "principal" and "secondary".
        button.Click += async delegate { await add("auto"); };
        if (kind == "CM")
        {
            var menu = new ContextMenuStrip();
            foreach (var choice in new[] { "principal", "secondary" })
            {
                var item = new ToolStripMenuItem(choice == "principal" ? "設為主診斷（保留原主診斷為次診斷）" : "加入次診斷");
                item.Click += async delegate { await add(choice); };
                menu.Items.Add(item);
            }
            button.ContextMenuStrip = menu;
        }
        return button;
    }

    public static bool Busy
    {
        // False while no receiver has been started, because session is still null.
        get { return session != null && File.Exists(Path.Combine(session, "busy")); }
    }

    public static void Stop()
    {
        // Write errors are ignored, so the view is disabled even if the stop marker cannot be
        // created.
        if (view != null && !view.IsDisposed) view.Enabled = false;
        if (session != null)
            try { File.WriteAllText(Path.Combine(session, "stop"), ""); } catch { }
    }

    /// <summary>
    /// Async void, so errors are shown here in a message box because no caller can await them.
    /// </summary>
    public static async void Open(IWin32Window owner)
    {
        try
        {
            await Send("OPEN", "", "auto");
        }
        catch (Exception error)
        {
            MessageBox.Show(owner, error.Message, "DRG 檢覈");
        }
    }

    public static Task<Dictionary<string, object>> Send(string kind, string code, string role)
    {
        if (view == null || view.IsDisposed) throw new Exception("找不到 DRG 購物車。");
        // OPEN and CLOSE return an "ok" result without validating any code.
        if (kind == "OPEN") { view.ShowCart(); return Task.FromResult<Dictionary<string, object>>(new Dictionary<string, object> { { "status", "ok" } }); }
        if (kind == "CLOSE") { Stop(); return Task.FromResult<Dictionary<string, object>>(new Dictionary<string, object> { { "status", "ok" } }); }
        // Validate throws synchronously, so invalid codes throw out of Send itself rather than
        // returning a faulted task.
        return Task.FromResult(view.Add(kind, Validate(kind, code), role));
    }
}

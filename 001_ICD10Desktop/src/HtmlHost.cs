/*
 * Hosts a WebView2 browser control that shows a local HTML editor and confines it to files from
 * the application's editor folder. On load it creates the runtime with a cache under AppData.Root,
 * maps the icd.local virtual host, and installs handlers that refuse other requests, navigations,
 * new windows, permissions and downloads. The page signals readiness with a "ready" web message,
 * which completes the Ready task. LoadDocument, Eval, Insert and Error all await that task before
 * running script, so calls made earlier wait instead of failing. Other messages are passed to
 * Message subscribers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// WebView2 runtime (Chromium). Packaged HTML is served from a local virtual host.
internal class HtmlHost : UserControl {
  public Microsoft.Web.WebView2.WinForms.WebView2 View;
  /// <summary>
  /// Settled once, either by the page's ready message or by an initialization exception; because
  /// TrySet is used, later ready messages are ignored.
  /// </summary>
  TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
  public Task Ready { get { return ready.Task; } }

  public HtmlHost() {
    Dock = DockStyle.Fill;
    View = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
    Controls.Add(View);
    Load += async (s, e) => {
      try {
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppData.Root, ".webview-cache"));
        await View.EnsureCoreWebView2Async(env);
        View.CoreWebView2.Settings.AreDevToolsEnabled = false;
        View.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        View.CoreWebView2.Settings.IsStatusBarEnabled = false;
        View.CoreWebView2.Settings.IsZoomControlEnabled = true;
        View.CoreWebView2.SetVirtualHostNameToFolderMapping("icd.local", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "editor"), CoreWebView2HostResourceAccessKind.Deny);
        // Block outbound network traffic.
        View.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        View.CoreWebView2.WebResourceRequested += (sender, e) => {
          Uri parsed;
          if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out parsed) ||
              (!(parsed.Scheme == "https" && parsed.Host == "icd.local") && parsed.Scheme != "data")) {
            // Anything other than https on icd.local or a data URI gets an empty 403 response, so
            // an https request to another host is refused.
            e.Response = env.CreateWebResourceResponse(new MemoryStream(), 403, "Offline only", "Content-Type: text/plain");
          }
        };
        View.CoreWebView2.NavigationStarting += (sender, e) => {
          // The ordinal prefix includes the trailing slash, so a host such as icd.local.other is
          // cancelled.
          if (!e.Uri.StartsWith("https://icd.local/", StringComparison.Ordinal)) e.Cancel = true;
        };
        View.CoreWebView2.NewWindowRequested += (sender, e) => e.Handled = true;
        View.CoreWebView2.PermissionRequested += (sender, e) => e.State = CoreWebView2PermissionState.Deny;
        View.CoreWebView2.DownloadStarting += (sender, e) => e.Cancel = true;
        View.CoreWebView2.WebMessageReceived += (sender, e) => {
          if (!e.Source.StartsWith("https://icd.local/", StringComparison.Ordinal)) return;
          try {
            var payload = AppData.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            // A payload without a "type" key throws here, and the catch below reports it in a
            // message box.
            if (AppData.S(payload["type"]) == "ready") ready.TrySetResult(true);
            else onMessage?.Invoke(payload);
          } catch (Exception ex) { MessageBox.Show(ex.Message, "編輯器訊息錯誤"); }
        };
        View.Source = new Uri("https://icd.local/editor.html");
      } catch (Exception ex) {
        // Failing to initialize edge must be reported, not hang silently.
        ready.TrySetException(ex);
        // On failure the error text box replaces the editor, and View is sent to the back so the
        // text box stays visible.
        Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Text = "無法載入 HTML 編輯器。請安裝 Microsoft Edge WebView2 Evergreen Runtime（x86／Windows）後重新啟動。\r\n下載：https://developer.microsoft.com/microsoft-edge/webview2/\r\n\r\n" + ex.Message });
        View.SendToBack();
      }
    };
  }
  public async Task LoadDocument(object document) {
    await Ready;
    // The document is serialized to JSON and passed as the argument of the page's loadNote
    // function.
    await View.ExecuteScriptAsync("loadNote(" + AppData.Json.Serialize(document) + ")");
  }
  public async Task<string> Eval(string expression) { await Ready; return await View.ExecuteScriptAsync(expression); }
  /// <summary>
  /// The HTML is serialized so it reaches insertHTML as one string argument rather than as script.
  /// </summary>
  public async Task Insert(string html) { await Eval("insertHTML(" + AppData.Json.Serialize(html) + ")"); }
  public async Task Error(string message) { await Eval("saveFailed(" + AppData.Json.Serialize(message) + ")"); }

  event Action<Dictionary<string, object>> onMessage;
  public event Action<Dictionary<string, object>> Message {
    add { onMessage += value; }
    remove { onMessage -= value; }
  }
  protected override void Dispose(bool disposing) {
    if (disposing) {
      // Dropping subscribers first stops a late message from reaching them while View is being
      // disposed.
      onMessage = null;
      if (View != null) { View.Dispose(); View = null; }
    }
    base.Dispose(disposing);
  }
}

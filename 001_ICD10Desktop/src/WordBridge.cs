/*
 * Turns clipboard content into editor HTML. It prefers the HTML clipboard format, then RTF, and
 * falls back to plain text when neither is present. Formatted text is written to a temp file and
 * handed to a second run of this executable, which does the conversion in Worker and writes the
 * result to another temp file. The parent then embeds local images as PNG data URIs, drops the
 * rest and returns a notice listing the skipped sources, or "" when none were skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// 貼上 Word 內容：剪貼簿文件交給子程序（--word-worker）轉為編輯器 HTML。
internal static class WordBridge
{
    public static void Worker(string source, string target, bool rtf)
    {
        string text = File.ReadAllText(source, Encoding.UTF8);
        string html;
        if (rtf) html = RtfPipe.Rtf.ToHtml(text);
        else
        {
            // The marker is 20 characters long, hence the offsets below. If either marker is
            // missing or they are out of order, the whole text is kept.
            int start = text.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
            int end = text.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
            html = start >= 0 && end > start ? text.Substring(start + 20, end - start - 20) : text;
        }
        File.WriteAllText(target, html, new UTF8Encoding(false));
    }

    public static string ClipboardHtml(out string html)
    {
        bool rtf = !Clipboard.ContainsText(TextDataFormat.Html);
        // Returning "" here means no images were skipped.
        if (rtf && !Clipboard.ContainsText(TextDataFormat.Rtf)) { html = JournalStore.Plain(Clipboard.GetText()); return ""; }
        string source = Path.GetTempFileName(), target = Path.GetTempFileName();
        try
        {
            File.WriteAllText(source, Clipboard.GetText(rtf ? TextDataFormat.Rtf : TextDataFormat.Html), new UTF8Encoding(false));
            // Paths are quoted so that temp folders with spaces survive the command line. A
            // nonzero exit raises an error, and the finally block still deletes both temp files.
            var start = new ProcessStartInfo(Application.ExecutablePath, "--word-worker \"" + source + "\" \"" + target + "\" " + (rtf ? "rtf" : "html")) { UseShellExecute = false, CreateNoWindow = true };
            using (var worker = Process.Start(start))
            {
                worker.WaitForExit();
                if (worker.ExitCode != 0) throw new Exception("Word 內容轉換失敗，請改用純文字貼上。");
            }
            html = File.ReadAllText(target, Encoding.UTF8);
        }
        finally { File.Delete(source); File.Delete(target); }
        var skipped = new List<string>();
        // Only img tags with a double-quoted src are handled. Tags with a data: src are kept
        // unchanged. Absolute file URIs that exist are re-encoded inline as PNG, and every other
        // tag is removed and its src recorded.
        html = Regex.Replace(html, "<img\\b[^>]*?\\bsrc=\"([^\"]*)\"[^>]*>", m => {
            string src = m.Groups[1].Value;
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return m.Value;
            Uri uri;
            if (Uri.TryCreate(src, UriKind.Absolute, out uri) && uri.IsFile && File.Exists(uri.LocalPath))
                using (var image = Image.FromFile(uri.LocalPath))
                    return m.Value.Replace(m.Groups[1].Value, "data:image/png;base64," + Convert.ToBase64String(PersonalStore.Png(image)));
            skipped.Add(src);
            return "";
        }, RegexOptions.IgnoreCase);
        return skipped.Count == 0 ? "" : "以下圖片無法從剪貼簿取得，已略過：\r\n" + string.Join("\r\n", skipped.ToArray());
    }
}

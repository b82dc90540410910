/*
 * Unpacks a zip archive embedded as a manifest resource into a fixed folder under the user's local
 * application data, runs the executable it contains, waits for it and returns its exit code. Main
 * first takes a named mutex derived from that folder, so only one launcher per session extracts
 * and runs at a time. It shows a splash window while Prepare checks the resource's SHA-256 against
 * a constant and writes each entry through a temporary file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
internal class Launcher {
    const string PayloadHash = "705edb687be65fe5a13ac87345141620beae29f234f871ed780109568eef19df";
    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex characters
    /// with no separators.
    /// </summary>
    static string Hash(Stream stream) { using (var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); }
    static bool SameFile(string path, string temporary) {
        // A missing target counts as different, and a size mismatch skips hashing entirely.
        if (!File.Exists(path) || new FileInfo(path).Length != new FileInfo(temporary).Length) return false;
        using (var left=File.OpenRead(path)) using (var right=File.OpenRead(temporary)) return Hash(left)==Hash(right);
    }
    static string Prepare(string destination) {
        destination=Path.GetFullPath(destination); Directory.CreateDirectory(destination);
        using (var payload=Assembly.GetExecutingAssembly().GetManifestResourceStream("ICD10.Payload")) {
            if (payload==null || Hash(payload)!=PayloadHash) throw new Exception("程式內附檔案校驗失敗，請重新取得分享版 EXE。");
            // Hashing read the stream to its end, so it is rewound before the zip reader uses it.
            payload.Position=0;
            using (var archive=new ZipArchive(payload, ZipArchiveMode.Read)) {
                foreach(var entry in archive.Entries) {
                    var name=entry.FullName.Replace('/', Path.DirectorySeparatorChar); var path=Path.GetFullPath(Path.Combine(destination,name));
                    // Rejects entries whose resolved path escapes the destination, such as "../x".
                    // Appending the separator stops a sibling folder whose name merely starts the
                    // same way from passing.
                    if(!path.StartsWith(destination+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("內附檔案路徑無效。");
                    // Existing database files are kept, so data the program wrote survives later
                    // launches; only missing ones are extracted.
                    if((name.EndsWith(".db",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".sqlite3",StringComparison.OrdinalIgnoreCase)) && File.Exists(path)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try {
                        using (var source=entry.Open()) using (var output=File.Create(temporary)) source.CopyTo(output);
                        // An identical file on disk is left untouched, and the finally block
                        // deletes the unused temporary copy.
                        if(!SameFile(path,temporary)) {
                            if(File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
                        }
                    } finally { if(File.Exists(temporary)) File.Delete(temporary); }
                }
            }
        }
        return Path.Combine(destination,"ICD10Desktop.exe");
    }
    [STAThread] static int Main() {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var destination=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ICD10DesktopShare","LicensedCoding2026-10-22");
        string mutexName;
        // Hashing the upper-cased path keeps the name short and makes path case irrelevant. Local
        // scope limits the lock to the current session.
        using(var scope=new MemoryStream(Encoding.UTF8.GetBytes(destination.ToUpperInvariant()))) mutexName="Local\\ICD10Share_"+Hash(scope).Substring(0,20);
        using(var instance=new Mutex(false,mutexName)) {
            bool owned=false;
            try {
                try { owned=instance.WaitOne(0); }
                catch(AbandonedMutexException) { owned=true; }
                if(!owned) { MessageBox.Show("程式已經開啟，請切換至現有視窗。","ICD-10"); return 0; }
                string executable;
                using(var splash=new Form { Text="ICD-10 編碼查詢版 啟動", Width=360, Height=120, StartPosition=FormStartPosition.CenterScreen, FormBorderStyle=FormBorderStyle.FixedDialog, ControlBox=false })
                using(var label=new Label { Text="正在準備程式與資料，首次開啟請稍候…", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter }) {
                    // DoEvents lets the splash paint before extraction blocks the UI thread.
                    splash.Controls.Add(label); splash.Show(); Application.DoEvents();
                    executable=Prepare(destination); splash.Close();
                }
                // The working directory is the destination so relative paths reach the extracted
                // files. The mutex stays held until the child exits.
                using(var process=Process.Start(new ProcessStartInfo(executable) { WorkingDirectory=destination, UseShellExecute=false })) {
                    process.WaitForExit(); return process.ExitCode;
                }
            } catch(Exception exception) { MessageBox.Show("無法啟動程式：\r\n"+exception.Message+"\r\n\r\n需要 .NET Framework 4.8 與 Microsoft Edge WebView2 Runtime。","ICD-10 編碼查詢版 啟動失敗"); return 1; }
            finally { if(owned) instance.ReleaseMutex(); }
        }
    }
}

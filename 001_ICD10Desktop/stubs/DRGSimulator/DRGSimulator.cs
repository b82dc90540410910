// Stand-in for DRGSimulator.exe, the separate DRG grouper program that ICD10Desktop's DrgBridge starts
// with --bridge-directory <session> --owner-pid <pid> --embed-parent <handle>. It serves the bridge folder:
// each in/<id>.json request gets out/<id>.json, status "ok" for a well-formed CASE and "error" with a message
// otherwise, while a "busy" file marks it working. It stops when the session's "stop" file appears or the owner
// process ends. It groups nothing and shows no window: DRG grouping is the real program's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

static class DrgSimulator
{
    static int Main(string[] args)
    {
        string session = Path.GetFullPath(args[Array.IndexOf(args, "--bridge-directory") + 1]);
        int owner = int.Parse(args[Array.IndexOf(args, "--owner-pid") + 1]);
        var json = new JavaScriptSerializer();
        string busy = Path.Combine(session, "busy");
        while (!File.Exists(Path.Combine(session, "stop")) && Alive(owner))
        {
            foreach (string request in Directory.GetFiles(Path.Combine(session, "in"), "*.json"))
            {
                File.WriteAllText(busy, "");
                Dictionary<string, object> answer;
                try { answer = Answer(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(request))); }
                catch (Exception ex) { answer = Error("無法讀取試算要求：" + ex.Message); }
                string response = Path.Combine(session, "out", Path.GetFileName(request));
                File.WriteAllText(response + ".tmp", json.Serialize(answer));
                File.Move(response + ".tmp", response);
                File.Delete(request);
                File.Delete(busy);
            }
            Thread.Sleep(100);
        }
        return 0;
    }

    static bool Alive(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    static Dictionary<string, object> Error(string message)
    {
        return new Dictionary<string, object> { { "status", "error" }, { "message", message } };
    }

    static Dictionary<string, object> Answer(Dictionary<string, object> request)
    {
        object kind, payload, principal, secondary, procedures;
        var data = request != null && request.TryGetValue("kind", out kind) && Equals(kind, "CASE") && request.TryGetValue("payload", out payload) ? payload as Dictionary<string, object> : null;
        if (data == null || !data.TryGetValue("principal", out principal) || !(principal is string) || ((string)principal).Length == 0
            || !data.TryGetValue("secondary", out secondary) || !(secondary is ArrayList) || !data.TryGetValue("procedures", out procedures) || !(procedures is ArrayList))
            return Error("個案格式不正確：需要 CASE 個案，含主診斷、次診斷與處置清單。");
        return new Dictionary<string, object> {
            { "status", "ok" },
            { "message", "已收到個案：主診斷 " + principal + "，次診斷 " + ((ArrayList)secondary).Count + " 筆，處置 " + ((ArrayList)procedures).Count + " 筆。" }
        };
    }
}

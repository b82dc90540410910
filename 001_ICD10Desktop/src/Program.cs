/*
 * Starts the program in one of two modes: a Word conversion worker, selected by exactly four
 * arguments beginning with "--word-worker", or the desktop UI. The UI mode first initializes the
 * app data, ensures the ICD database and rewrites a literal in three name columns, then runs
 * MainForm. It also exposes a shared query helper and a LIKE-pattern escaper. SearchSpec uses both
 * to build parameterized searches that return at most 501 rows.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
internal static class Program
{
    /// <summary>
    /// This is the default path; Main reassigns it to the executable's directory before any
    /// database work.
    /// </summary>
    public static string Db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ICD10_CM.db");

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "--word-worker")
        {
            // The fourth argument only selects RTF output when it equals "rtf"; the worker returns
            // without starting any UI.
            WordBridge.Worker(args[1], args[2], args[3] == "rtf");
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string root = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
        Db = Path.Combine(root, "ICD10_CM.db");
        AppData.Root = root;
        try
        {
            AppData.Init();
            IcdSql.Ensure(Db);
            // All three column rewrites run inside one AppData.Tx call after the schema is
            // ensured.
            RepairIndexNames(Db);
            using (var form = new MainForm()) Application.Run(form);
        }
        catch (Exception ex)
        {
            MessageBox.Show("無法開啟程式或資料庫：\r\n" + ex.Message, "啟動失敗");
        }
    }

    static void RepairIndexNames(string path)
    {
        using (var db = new SqliteDb(path))
            AppData.Tx(db, delegate {
                db.Query("UPDATE ICD10_idx SET Name=replace(Name,?,?) WHERE instr(Name,?)>0", "假", "false", "假");
                db.Query("UPDATE ICD10_idx SET Memo=replace(Memo,?,?) WHERE instr(Memo,?)>0", "假", "false", "假");
                db.Query("UPDATE ICD10_neo SET NAME=replace(NAME,?,?) WHERE instr(NAME,?)>0", "假", "false", "假");
            });
    }

    public static DataTable Query(string sql, params object[] values) { return IcdSql.Query(Db, sql, values); }

    /// <summary>
    /// Backslash is escaped first so that the backslashes added for % and _ are not doubled; for
    /// example, "a_b%" becomes "%a\_b\%%".
    /// </summary>
    public static string Like(string q)
    {
        return "%" + q.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
    }
}

class SearchSpec
{
    /// <summary>
    /// Table, Fields and Order are spliced into the SQL as text, while search values are always
    /// bound as parameters.
    /// </summary>
    public string Title, Table, Fields, Order;
    public string[] Search;

    public SearchSpec(string title, string table, string fields, string order, params string[] search)
    {
        Title = title; Table = table; Fields = fields; Order = order; Search = search;
    }

    /// <summary>
    /// The prefix flag only changes behavior for ICD10_desc; the neo and drug tables use word
    /// search regardless of it.
    /// </summary>
    public DataTable Find(string q, bool prefix)
    {
        var args = new List<object>();
        var clauses = new List<string>();

        if (Table == "ICD10_neo" || Table == "ICD10_drug")
        {
            // Each whitespace-separated word must match at least one Search field. For example,
            // "lung cancer" with two fields gives ((A LIKE ? OR B LIKE ?) AND (A LIKE ? OR B LIKE
            // ?)) with four arguments.
            foreach (string word in Regex.Split(q.Trim(), "\\s+").Where(w=>w.Length>0))
            {
                var fieldClauses = new List<string>();
                foreach (string field in Search)
                {
                    fieldClauses.Add("[" + field + "] LIKE ?");
                    args.Add(Program.Like(word));
                }
                clauses.Add("(" + string.Join(" OR ", fieldClauses.ToArray()) + ")");
            }
            string where = "";
            if (clauses.Count > 0)
            {
                string matched = string.Join(" AND ", clauses.ToArray());
                string parent = Table == "ICD10_neo" ? "NAME" : "Substance";
                where = " WHERE (" + matched + ") OR (([parentname] IS NULL OR TRIM([parentname])='' OR UPPER(TRIM([parentname]))='NULL') AND [" + parent + "] IN (SELECT [parentname] FROM [" + Table + "] WHERE " + matched + "))";
                // The matched clause appears twice in the WHERE, so its arguments are appended
                // again in the same order to fill the second set of placeholders.
                args.AddRange(args.ToArray());
            }
            return Program.Query("SELECT TOP 501 " + Fields + " FROM [" + Table + "]" + where + " ORDER BY " + Order, args.ToArray());
        }
        if (q.Length > 0)
        {
            if (prefix && Table == "ICD10_desc")
            {
                // For example, "a011" becomes "A01.1". Trimming the leading % from the Like
                // pattern turns the match into a prefix match, "A01.1%".
                string code = q.Replace(".", "").ToUpperInvariant();
                if (code.Length > 3) code = code.Insert(3, ".");
                clauses.Add("[code] LIKE ?");
                args.Add(Program.Like(code).Substring(1));
            }
            else foreach (string field in Search)
            {
                clauses.Add("[" + field + "] LIKE ?");
                args.Add(Program.Like(q));
            }
        }
        // An empty query adds no WHERE clause, so the first 501 rows in Order are returned;
        // otherwise any Search field matching the contains-pattern qualifies a row.
        return Program.Query("SELECT TOP 501 " + Fields + " FROM [" + Table + "]" +
            (clauses.Count > 0 ? " WHERE (" + string.Join(" OR ", clauses.ToArray()) + ")" : "") +
            " ORDER BY " + Order, args.ToArray());
    }
}

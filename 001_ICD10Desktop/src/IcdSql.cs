/*
 * Two static classes work with SQLite stores here. JournalSqlTests builds a journal database from
 * an XML export with JournalSql, then checks it against that export. It compares each search with
 * a brute-force substring filter, then checks filters, paging, insert, update, the stale-edit and
 * blank-title rejections, history, backup and integrity, and returns a text log. IcdSql copies
 * every user table of an Access MDB into a new SQLite file and records each column's .NET type in
 * icd_schema. Its Query method rewrites Access-style SQL and converts the results back to those
 * recorded types, caching each schema by path and table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

internal static class JournalSqlTests {
    /// <summary>
    /// Throws on the first failed check, so a returned log means every check passed.
    /// </summary>
    public static string Run(string directory, string sourceXml) {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "journal_article.db");
        JournalSql.Migrate(sourceXml, path);

        var table = new DataTable();
        table.ReadXml(sourceXml);
        var log = new StringBuilder();
        int x, y;
        // The queries cover a multi-word AND, an apostrophe, a dotted code, no match, a LIKE
        // wildcard, a short term, CJK text, injection-like text and padded whitespace; each must
        // match literally.
        foreach (var query in new[] { "diab insulin", "Crohn's", "I69.354", "__not_found__", "%", "ab", "糖尿", "' OR 1=1 --", "  DIAB   insulin " }) {
            var actual = JournalSql.Search(path, query, null, 0, false, 0, 100000, out x, out y);
            // Reference words: the trimmed, lowercased query split on whitespace, e.g. "  DIAB
            // insulin " gives ["diab","insulin"].
            var words = Regex.Split(query.Trim().ToLowerInvariant(), @"\s+").Where(w => w.Length > 0).ToArray();
            var expected = table.Rows.Cast<DataRow>().Where(r => {
                // A row matches when every word is a substring of title, question, answer and
                // article joined, whitespace-collapsed and lowercased, so "%" only matches rows
                // containing a percent sign.
                var body = Regex.Replace(string.Join(" ", new[] { "title", "question", "answer", "article" }.Select(f => Convert.ToString(r[f]))), @"\s+", " ").Trim().ToLowerInvariant();
                return words.All(w => body.Contains(w));
            }).Select(r => Convert.ToString(r["id"])).ToArray();
            // Ids are sorted on both sides, so result order is not part of the comparison.
            if (!expected.OrderBy(v => v).SequenceEqual(actual.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["id"])).OrderBy(v => v))) throw new Exception("Search differs from original: " + query);
            log.AppendLine("Search parity: " + query + " => " + x);
        }

        var sample = table.Rows[0];
        var year = Convert.ToString(sample["year"]);
        var quarter = int.Parse(Convert.ToString(sample["quarter"]));
        JournalSql.Search(path, "", year, quarter, false, 0, 100000, out x, out y);
        // x is checked against the count of source rows with that year and quarter, both compared
        // as strings.
        if (x != table.Rows.Cast<DataRow>().Count(r => Convert.ToString(r["year"]) == year && Convert.ToString(r["quarter"]) == quarter.ToString())) throw new Exception("Date filter failed");
        var page1 = JournalSql.Search(path, "", null, 0, false, 0, 100, out x, out y);
        var page2 = JournalSql.Search(path, "", null, 0, false, 1, 100, out x, out y);
        // Two pages of 100 must both be full and start on different ids, so the source needs at
        // least 200 rows.
        if (page1.Rows.Count != 100 || page2.Rows.Count != 100 || Convert.ToString(page1.Rows[0]["id"]) == Convert.ToString(page2.Rows[0]["id"])) throw new Exception("SQL paging failed");

        // Values hold angle brackets, quotes, CRLF, % _ & and an empty issue_id to prove they are
        // stored unchanged.
        var data = new Dictionary<string, string> {
            { "title", "測試標題 <SQL> 'quoted'" }, { "year", "2026" }, { "quarter", "4" }, { "page", "1-2" }, { "issue_id", "" }, { "toc_section", "測試" },
            { "question", "中文問題\r\n第二行" }, { "answer", "回答 % _ &" }, { "article", "uniquetrigramXYZ" }
        };
        // A null original row makes this an insert; the returned id is used for the later reads.
        var id = JournalSql.Save(path, null, data);
        var original = JournalSql.Read(path, id);
        if (Convert.ToString(original["question"]) != data["question"]) throw new Exception("Unicode/newlines failed");
        // "trigramXYZ" is only a substring of the stored article, so exactly one hit requires
        // partial matching and a token absent from the source.
        JournalSql.Search(path, "trigramXYZ", null, 0, false, 0, 100, out x, out y);
        if (x != 1) throw new Exception("Inserted search index missing");
        data["article"] = "replacementUnique123";
        // The row read before the update is passed as the expected prior state.
        JournalSql.Save(path, original, data);
        JournalSql.Search(path, "trigramXYZ", null, 0, false, 0, 100, out x, out y);
        if (x != 0) throw new Exception("Old FTS entry remained");
        JournalSql.Search(path, "replacementUnique123", null, 0, false, 0, 100, out x, out y);
        if (x != 1) throw new Exception("Updated FTS missing");
        var stale = false;
        // Saving again with the same, now outdated, row must throw.
        try { JournalSql.Save(path, original, data); } catch (Exception) { stale = true; }
        if (!stale) throw new Exception("Stale edit accepted");
        var latest = JournalSql.Read(path, id);
        // The fresh row is used, so the rejection must come from the whitespace-only title rather
        // than from staleness.
        data["title"] = " ";
        var invalid = false;
        try { JournalSql.Save(path, latest, data); } catch (Exception) { invalid = true; }
        if (!invalid) throw new Exception("Blank title accepted");
        using (var db = new SqliteDb(path)) {
            if (Convert.ToString(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("Database integrity failed");
            // One successful update must leave exactly one history row; the two rejected saves add
            // none.
            if (Convert.ToString(db.Query("SELECT count(*) FROM journal_history WHERE id=?", id).Rows[0][0]) != "1") throw new Exception("Revision history failed");
            log.AppendLine("SQLite version: " + db.Query("SELECT sqlite_version()").Rows[0][0]);
            log.AppendLine("FTS plan: " + db.Query("EXPLAIN QUERY PLAN SELECT rowid FROM journal_search WHERE body LIKE '%diab%'").Rows[0]["detail"]);
        }
        var backup = Directory.GetFiles(Path.Combine(directory, "期刊SQLite備份"), "*.db");
        if (backup.Length != 1) throw new Exception("Daily backup missing");
        // The backup must hold exactly the source row count, without the row inserted above.
        using (var db = new SqliteDb(backup[0])) if (int.Parse(Convert.ToString(db.Query("SELECT count(*) FROM journal_article").Rows[0][0])) != table.Rows.Count) throw new Exception("Backup content mismatch");
        var timer = Stopwatch.StartNew();
        // Timing is only logged; no limit is enforced.
        for (var i = 0; i < 20; i++) JournalSql.Search(path, "diab insulin", null, 0, false, 0, 100, out x, out y);
        timer.Stop();
        log.AppendLine("20 partial AND SQL queries: " + timer.ElapsedMilliseconds + " ms (local dataset only).");
        log.AppendLine("PASS: migration, literal substring/AND search parity, SQL pagination/date filter, Unicode, transactional insert/update, FTS refresh, concurrency guard, validation, history, daily backup, integrity. Tests only modified an isolated copy.");
        return log.ToString();
    }
}

internal static class IcdSql {
    /// <summary>
    /// Keyed by "path|table" and mapping column name to .NET type; entries are never removed.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, Type>> schemas = new Dictionary<string, Dictionary<string, Type>>();
    static readonly object sync = new object();
    /// <summary>
    /// null and DBNull become DBNull and bool becomes 1 or 0, matching the INTEGER columns created
    /// by Migrate.
    /// </summary>
    public static object Value(object value) { return value == null || value == DBNull.Value ? DBNull.Value : value is bool ? ((bool)value ? 1 : 0) : value; }
    /// <summary>
    /// Brackets quote an identifier and double any closing bracket, e.g. a]b becomes [a]]b].
    /// </summary>
    public static string Quote(string name) { return "[" + name.Replace("]", "]]") + "]"; }
    public static void Ensure(string path) {
        // An existing file is only accepted with user_version 1, the value Migrate sets; it is
        // never re-migrated.
        if (File.Exists(path)) { using (var db = new SqliteDb(path)) if (Convert.ToString(db.Query("PRAGMA user_version").Rows[0][0]) != "1") throw new Exception("ICD SQLite 資料版本不相容。"); return; }
        // The MDB must sit in the same folder as the target database.
        var mdb = Path.Combine(Path.GetDirectoryName(path), "ICD10_CM.mdb"); if (!File.Exists(mdb)) throw new Exception("找不到 ICD10_CM.db 或可轉換的 ICD10_CM.mdb。");
        Migrate(mdb, path);
    }
    /// <summary>
    /// Type.GetType with throwOnError makes an unknown recorded type name fail here rather than
    /// return null.
    /// </summary>
    public static DataTable Typed(SqliteDb db, string path, string table, DataTable raw) {
        var key = path + "|" + table;
        Dictionary<string, Type> schema;
        lock (sync) if (!schemas.TryGetValue(key, out schema)) {
            schema = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in db.Query("SELECT column_name,type_name FROM icd_schema WHERE table_name=?", table).Rows) schema[Convert.ToString(row[0])] = Type.GetType(Convert.ToString(row[1]), true);
            schemas[key] = schema;
        }
        // Columns absent from the recorded schema, such as aliases or columns of joined tables,
        // are typed as string.
        var result = new DataTable(); foreach (DataColumn c in raw.Columns) result.Columns.Add(c.ColumnName, schema.ContainsKey(c.ColumnName) ? schema[c.ColumnName] : typeof(string));
        // Booleans are stored as 0/1, so any text other than "0" reads as true; other values use
        // invariant ChangeType, e.g. a stored integer 5 becomes Int32 when the schema says Int32.
        foreach (DataRow src in raw.Rows) { var dest = result.NewRow(); foreach (DataColumn c in result.Columns) { var v = src[c.ColumnName]; if (v == DBNull.Value) { dest[c] = DBNull.Value; continue; } if (c.DataType == typeof(bool)) dest[c] = Convert.ToString(v) != "0"; else dest[c] = Convert.ChangeType(v, c.DataType, CultureInfo.InvariantCulture); } result.Rows.Add(dest); }
        return result;
    }
    public static DataTable Query(string path, string sql, object[] values) {
        // Only a leading TOP is rewritten, e.g. "SELECT TOP 10 * FROM t ORDER BY a" becomes
        // "SELECT * FROM t ORDER BY a LIMIT 10".
        var top = Regex.Match(sql, @"^SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        if (top.Success) sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
        // Every parameterised LIKE gets a backslash escape, so callers must escape literal % and _
        // with a backslash.
        sql = Regex.Replace(sql, @"LIKE\s+\?", "LIKE ? ESCAPE '\\'", RegexOptions.IgnoreCase);
        using (var db = new SqliteDb(path)) {
            var raw = db.Query(sql, values.Select(Value).ToArray());
            // Only the first ICD10_ table named after FROM supplies the schema; other queries
            // return SQLite's raw types.
            var from = Regex.Match(sql, @"\bFROM\s+\[?(ICD10_\w+)\]?", RegexOptions.IgnoreCase);
            return from.Success ? Typed(db, path, from.Groups[1].Value, raw) : raw;
        }
    }
    public static string Migrate(string old, string destination) {
        // The build happens in a uniquely named temp file that replaces nothing; the finally block
        // deletes it if it was not moved.
        if (File.Exists(destination)) throw new Exception("ICD10_CM.db 已存在，未覆蓋。");
        // The fingerprint is taken before reading so a concurrent change to the MDB can be
        // detected afterwards.
        var before = JournalStorage.Fingerprint(old); var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var report = new StringBuilder();
        try {
            using (var olddb = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + old + ";Mode=Read;"))
            using (var db = new SqliteDb(temp)) {
                olddb.Open(); db.Query("CREATE TABLE icd_schema(table_name TEXT,column_name TEXT,type_name TEXT)");
                // All tables are copied in one write transaction, so a failure rolls back every
                // table copied so far.
                db.Query("BEGIN IMMEDIATE");
                try {
                    foreach (DataRow table in olddb.GetSchema("Tables").Rows) {
                        // Views and Access system tables (MSys prefix) are skipped.
                        if (Convert.ToString(table["TABLE_TYPE"]) != "TABLE") continue;
                        var name = Convert.ToString(table["TABLE_NAME"]); if (name.StartsWith("MSys")) continue;
                        // Each stage is logged before it runs, so the last log line shows where a
                        // failure occurred.
                        File.AppendAllText(destination + ".migration.log", "Read " + name + "\r\n");
                        var source = new DataTable(); using (var adapter = new OleDbDataAdapter("SELECT * FROM " + Quote(name), olddb)) adapter.Fill(source);
                        var columns = source.Columns.Cast<DataColumn>().ToArray();
                        foreach (var column in columns) db.Query("INSERT INTO icd_schema VALUES(?,?,?)", name, column.ColumnName, column.DataType.FullName);
                        // String columns become case-insensitive TEXT, double becomes REAL, and
                        // every other type, including bool, is declared INTEGER.
                        db.Query("CREATE TABLE " + Quote(name) + "(" + string.Join(",", columns.Select(c => Quote(c.ColumnName) + " " + (c.DataType == typeof(string) ? "TEXT COLLATE NOCASE" : c.DataType == typeof(double) ? "REAL" : "INTEGER"))) + ")");
                        File.AppendAllText(destination + ".migration.log", "Insert " + name + " " + source.Rows.Count + "\r\n");
                        db.InsertRows("INSERT INTO " + Quote(name) + " VALUES(" + string.Join(",", columns.Select(c => "?")) + ")", source);
                        File.AppendAllText(destination + ".migration.log", "Verify " + name + "\r\n");
                        // The copy is read back in insertion order and retyped through the schema
                        // just recorded, cached under the temp path.
                        var copy = Typed(db, temp, name, db.Query("SELECT * FROM " + Quote(name) + " ORDER BY rowid"));
                        if (copy.Rows.Count != source.Rows.Count) throw new Exception("資料筆數不符：" + name);
                        // Cells are compared by Equals after retyping; any mismatch throws with
                        // table, row index and column.
                        for (var r = 0; r < source.Rows.Count; r++) foreach (var c in columns) if (!Equals(source.Rows[r][c], copy.Rows[r][c.ColumnName])) throw new Exception("資料欄位不符：" + name + " / " + r + " / " + c.ColumnName);
                        // Columns with these names, matched case-insensitively, get a
                        // single-column index.
                        foreach (var c in columns.Where(c => new[] { "code", "ICDCode", "Serial", "ParentID", "parentname", "Name", "Substance", "dept", "sub_dept" }.Contains(c.ColumnName, StringComparer.OrdinalIgnoreCase))) db.Query("CREATE INDEX " + Quote("ix_" + name + "_" + c.ColumnName) + " ON " + Quote(name) + "(" + Quote(c.ColumnName) + ")");
                        report.AppendLine(name + ": " + source.Rows.Count + " rows, " + columns.Length + " fields verified.");
                        File.AppendAllText(destination + ".migration.log", "Done " + name + "\r\n");
                        // Both tables are released before the next table so memory does not grow
                        // across large tables.
                        source.Dispose(); copy.Dispose(); source = null; copy = null; GC.Collect();
                    }
                    // icd_history gets ICD10_desc's columns plus archived_at and no rows; a source
                    // without ICD10_desc fails here and rolls back.
                    db.Query("CREATE TABLE icd_history AS SELECT *,CAST(NULL AS TEXT) archived_at FROM ICD10_desc WHERE 0");
                    db.Query("PRAGMA user_version=1"); db.Query("COMMIT");
                } catch { db.Query("ROLLBACK"); throw; }
                // The integrity check runs after commit, before the file is accepted.
                if (Convert.ToString(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("SQLite 完整性檢查失敗。");
            }
            // The fingerprint is compared after both connections close; any change aborts, and the
            // temp file is deleted.
            if (before != JournalStorage.Fingerprint(old)) throw new Exception("MDB 在轉換期間被修改，請關閉其他程式後重試。");
            File.Move(temp, destination);
            report.AppendLine("PASS: all user tables and fields verified; source MDB unchanged; integrity_check=ok.");
            return report.ToString();
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

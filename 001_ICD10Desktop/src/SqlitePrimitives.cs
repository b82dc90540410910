/*
 * Wraps the Windows system SQLite library through P/Invoke in a small connection class that opens
 * a file, runs parameterised statements into DataTables of strings, blobs and DBNull, bulk-inserts
 * rows and copies a live database with the backup API. JournalSql builds on it to store journal
 * articles: Ensure either checks the schema version or migrates the neighbouring XML into a new
 * database, Search and Position walk the list in year-descending, quarter-descending, id-ascending
 * order, and Save edits a row under a lock file and a write transaction. Each JournalSql method
 * that touches the file opens its own connection and closes it before returning, and a full-text
 * table keyed by article id is rewritten whenever Migrate or Save writes a row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal class SqliteDb : IDisposable
{
    /// <summary>
    /// All native entry points come from this library with the stdcall convention; strings use the
    /// UTF-16 variants except backup_init, whose schema names are passed as ANSI.
    /// </summary>
    const string Dll = "winsqlite3.dll";
    /// <summary>
    /// Connection handle; it is set to zero after closing, so Dispose can run more than once
    /// without closing twice.
    /// </summary>
    IntPtr db;

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_open16(string name, out IntPtr db);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_close(IntPtr db);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_errmsg16(IntPtr db);
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr stmt, IntPtr tail);
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_bind_text16(IntPtr stmt, int index, string value, int bytes, IntPtr destructor);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_bind_null(IntPtr stmt, int index);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_finalize(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_count(IntPtr stmt);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_column_name16(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_column_text16(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_bytes16(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_type(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_busy_timeout(IntPtr db, int ms);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_bind_blob(IntPtr stmt, int index, byte[] value, int bytes, IntPtr destructor);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_column_bytes(IntPtr stmt, int col);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_reset(IntPtr stmt);
    [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    static extern IntPtr sqlite3_backup_init(IntPtr target, string targetName, IntPtr source, string sourceName);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_backup_step(IntPtr backup, int pages);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    static extern int sqlite3_backup_finish(IntPtr backup);

    public SqliteDb(string path)
    {
        // Checked before opening, because sqlite3_open16 creates a missing file; a zero-length
        // file also counts as new.
        bool empty = !File.Exists(path) || new FileInfo(path).Length == 0;
        int rc = sqlite3_open16(path, out db);
        // The error text is read before Dispose closes the handle, since it cannot be read
        // afterwards.
        if (rc != 0) { string m = Marshal.PtrToStringUni(sqlite3_errmsg16(db)); Dispose(); throw new Exception(m); }
        // Statements wait up to 5000 ms on a locked database before reporting busy.
        sqlite3_busy_timeout(db, 5000);
        if (empty) { // Persistent setting must be configured before any object is created.
            try { Query("PRAGMA encoding='UTF-8'"); } catch { Dispose(); throw; }
        }
    }

    public DataTable Query(string sql, params object[] args)
    {
        IntPtr stmt; Check(sqlite3_prepare16_v2(db, sql, -1, out stmt, IntPtr.Zero));
        // The statement is finalized in finally whether binding, stepping or reading throws.
        try {
            for (int i = 0; i < args.Length; i++) {
                // null and DBNull bind as SQL NULL, byte arrays as blobs and anything else as
                // UTF-16 text from Convert.ToString; parameters are numbered from 1, the byte
                // length is passed explicitly, and a destructor of -1 (SQLITE_TRANSIENT) makes
                // SQLite copy the buffer.
                Check(args[i] == null || args[i] == DBNull.Value ? sqlite3_bind_null(stmt, i + 1)
                    : args[i] is byte[] ? sqlite3_bind_blob(stmt, i + 1, (byte[])args[i], ((byte[])args[i]).Length, new IntPtr(-1))
                    : sqlite3_bind_text16(stmt, i + 1, Convert.ToString(args[i]), Encoding.Unicode.GetByteCount(Convert.ToString(args[i])), new IntPtr(-1)));
            }
            DataTable t = new DataTable(); int count = sqlite3_column_count(stmt);
            for (int i = 0; i < count; i++) t.Columns.Add(Marshal.PtrToStringUni(sqlite3_column_name16(stmt, i)), typeof(object));
            int rc;
            // 100 is SQLITE_ROW; the loop stops on any other code, and only 101 (SQLITE_DONE) is
            // treated as success afterwards.
            while ((rc = sqlite3_step(stmt)) == 100) {
                DataRow row = t.NewRow();
                // Type 4 is BLOB and is copied byte for byte, type 5 is NULL, and integers, floats
                // and text are all read as UTF-16 text, so an INTEGER 7 comes back as "7". bytes16
                // counts bytes, hence the division by two to get characters.
                for (int i = 0; i < count; i++)
                    if (sqlite3_column_type(stmt, i) == 4) {
                        byte[] blob = new byte[sqlite3_column_bytes(stmt, i)]; Marshal.Copy(sqlite3_column_blob(stmt, i), blob, 0, blob.Length); row[i] = blob;
                    } else {
                        row[i] = sqlite3_column_type(stmt, i) == 5 ? (object)DBNull.Value : Marshal.PtrToStringUni(sqlite3_column_text16(stmt, i), sqlite3_column_bytes16(stmt, i) / 2);
                    }
                t.Rows.Add(row);
            }
            if (rc != 101) Check(rc);
            return t;
        } finally { sqlite3_finalize(stmt); }
    }

    /// <summary>
    /// Any nonzero result code throws with the connection's current error text, so callers rule out
    /// 100 and 101 before calling it.
    /// </summary>
    void Check(int rc) { if (rc != 0) throw new Exception("SQLite: " + Marshal.PtrToStringUni(sqlite3_errmsg16(db))); }

    /// <summary>
    /// Runs one prepared statement once per DataTable row, binding column i to parameter i+1.
    /// </summary>
    public void InsertRows(string sql, DataTable table)
    {
        IntPtr stmt; Check(sqlite3_prepare16_v2(db, sql, -1, out stmt, IntPtr.Zero));
        try {
            foreach (DataRow row in table.Rows) {
                for (int i = 0; i < table.Columns.Count; i++) {
                    object v = IcdSql.Value(row[i]);
                    // Formatting uses the invariant culture, so the stored text does not depend on
                    // the machine's locale.
                    string s = Convert.ToString(v, CultureInfo.InvariantCulture);
                    Check(v == DBNull.Value ? sqlite3_bind_null(stmt, i + 1) : sqlite3_bind_text16(stmt, i + 1, s, Encoding.Unicode.GetByteCount(s), new IntPtr(-1)));
                }
                int rc = sqlite3_step(stmt);
                if (rc != 101) Check(rc);
                // Reset returns the statement to its start so the next row can be bound and
                // stepped; every column is rebound for each row.
                Check(sqlite3_reset(stmt));
            }
        } finally { sqlite3_finalize(stmt); }
    }

    public void Dispose() { if (db != IntPtr.Zero) { sqlite3_close(db); db = IntPtr.Zero; } }

    // Use SQLite's backup API instead of copying individual WAL/SHM sidecars.
    public static void CopySnapshot(string source, string destination)
    {
        // Both ends open as ordinary connections, so a missing destination file is created, and
        // both handles close when the using blocks end, even on failure.
        using (SqliteDb src = new SqliteDb(source)) using (SqliteDb dst = new SqliteDb(destination)) {
            IntPtr backup = sqlite3_backup_init(dst.db, "main", src.db, "main");
            if (backup == IntPtr.Zero) throw new Exception("SQLite 備份無法開始：" + Marshal.PtrToStringUni(sqlite3_errmsg16(dst.db)));
            int rc = 0;
            try {
                int retries = 0;
                do {
                    // Copies 256 pages per step; 0 means pages remain, 101 means the copy is
                    // complete.
                    rc = sqlite3_backup_step(backup, 256);
                    // Busy and locked results are retried after 50 ms; the counter is never reset,
                    // so across the whole copy at most 100 such results, about five seconds of
                    // sleeping, are tolerated.
                    if (rc == 5 /* SQLITE_BUSY */ || rc == 6 /* SQLITE_LOCKED */) {
                        if (++retries > 100) throw new Exception("SQLite 備份忙碌，請關閉其他使用資料庫的程式。");
                        System.Threading.Thread.Sleep(50);
                    }
                } while (rc == 0 || rc == 5 || rc == 6);
                // The loop ends on 101 or on any other error code, which is reported by its
                // number.
                if (rc != 101 /* SQLITE_DONE */) throw new Exception("SQLite 備份失敗：" + rc);
            } finally {
                // backup_finish always runs to release the backup object; its error is raised only
                // when stepping reached 101, so it never replaces an exception already thrown.
                int commit = sqlite3_backup_finish(backup);
                if (rc == 101 && commit != 0) throw new Exception("SQLite 備份提交失敗：" + commit);
            }
            // The copy is accepted only if the destination passes SQLite's integrity check.
            if (AppData.S(dst.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("SQLite 備份完整性檢查失敗。");
        }
    }
}

// Embedded schema used when a missing database must be rebuilt from source XML.
internal static class JournalSql
{
    /// <summary>
    /// The 17 columns carried over from the XML, in the order used for INSERT placeholders and
    /// read-back checks; revision is not among them, so migrated rows take its default of 1.
    /// </summary>
    public static readonly string[] Columns = new[] { "id","master_article_id","year","quarter","issue_id","title","page","toc_section","source_unit_type","content_category","dataset_version","manual_patch_applied","question","answer","article","created_at","updated_at" };
    /// <summary>
    /// Bracket-quoted, comma-separated form of Columns for building SQL column lists.
    /// </summary>
    public static string ColumnList = string.Join(",", Array.ConvertAll(Columns, delegate(string c) { return "[" + c + "]"; }));

    /// <summary>
    /// Collapses whitespace runs to one space, trims and lowercases with the invariant culture, and
    /// turns null into an empty string; Index and Where both use it, so "  Foo   Bar " is stored
    /// and searched as "foo bar".
    /// </summary>
    static string Norm(string s) { return System.Text.RegularExpressions.Regex.Replace(s ?? "", "\\s+", " ").Trim().ToLowerInvariant(); }

    static void Create(SqliteDb db)
    {
        // UTF-8 must already be declared when the first object is created.
        // Keep the declaration in the portable native setup path.
        db.Query("CREATE TABLE journal_article(id INTEGER PRIMARY KEY,master_article_id TEXT,year INTEGER NOT NULL,quarter INTEGER NOT NULL CHECK(quarter BETWEEN 1 AND 4),issue_id TEXT,title TEXT NOT NULL,page TEXT,toc_section TEXT,source_unit_type TEXT,content_category TEXT,dataset_version TEXT,manual_patch_applied INTEGER,question TEXT,answer TEXT,article TEXT,created_at TEXT,updated_at TEXT,revision INTEGER NOT NULL DEFAULT 1)");
        // Matches the order used by Search and Position.
        db.Query("CREATE INDEX journal_date ON journal_article(year DESC,quarter DESC,id)");
        // Full-text table whose rowid is the article id; title holds the normalised title and body
        // the normalised title, question, answer and article together.
        db.Query("CREATE VIRTUAL TABLE journal_search USING fts5(title,body,tokenize='trigram',detail=none,columnsize=0)");
        // WHERE 0 copies the column layout of journal_article, revision included, with no rows,
        // and adds archived_at for when a version was replaced.
        db.Query("CREATE TABLE journal_history AS SELECT *,CAST(NULL AS TEXT) archived_at FROM journal_article WHERE 0");
        // Ensure accepts an existing file only when this number is 1.
        db.Query("PRAGMA user_version=1");
    }

    static void Index(SqliteDb db, DataRow row)
    {
        // Deleting the old entry first turns the insert into a replace, so indexing an id again
        // leaves one entry; DBNull fields become empty strings through Convert.ToString.
        object id = row["id"]; db.Query("DELETE FROM journal_search WHERE rowid=?", id);
        db.Query("INSERT INTO journal_search(rowid,title,body) VALUES(?,?,?)", id, Norm(Convert.ToString(row["title"])), Norm(string.Join(" ", new List<string>(Array.ConvertAll(new[] { "title", "question", "answer", "article" }, f => Convert.ToString(row[f]))).ToArray())));
    }

    // The XML is only the original first source; the SQLite file is the canonical editor store.
    public static void Ensure(string path)
    {
        // An existing file is used only after its schema version is confirmed; it is never rebuilt
        // from XML.
        if (File.Exists(path)) {
            using (SqliteDb db = new SqliteDb(path)) {
                if (Convert.ToString(db.Query("PRAGMA user_version").Rows[0][0]) != "1") throw new Exception("期刊資料庫版本不相容。");
            }
            return;
        }
        // Without a database, the XML of this fixed name in the same folder is migrated to path.
        string xml = Path.Combine(Path.GetDirectoryName(path), "journal_article.xml");
        if (!File.Exists(xml)) throw new Exception("找不到 journal_article.db 或可轉換的 journal_article.xml。");
        Migrate(xml, path);
    }

    public static int Migrate(string xml, string destination)
    {
        // Refuses to overwrite, and every name in Columns must exist in the XML table before any
        // file is written.
        if (File.Exists(destination)) throw new Exception("目標資料庫已存在，未覆蓋。");
        DataTable table = new DataTable(); table.ReadXml(xml);
        foreach (string c in Columns) if (!table.Columns.Contains(c)) throw new Exception("舊資料缺少欄位：" + c);
        // The database is built under a unique temporary name in the destination folder and moved
        // into place only after all checks pass, so a failed migration leaves no destination file.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (SqliteDb db = new SqliteDb(temp)) {
                Create(db);
                // Bindings require no literal SQL escaping, and COMMIT is verified by reading rows back.
                db.Query("BEGIN IMMEDIATE");
                try {
                    foreach (DataRow row in table.Rows) {
                        // One INSERT per row with 17 placeholders bound from the row in Columns
                        // order.
                        db.Query("INSERT INTO journal_article(" + ColumnList + ") VALUES(" + string.Join(",", Array.ConvertAll(Columns, delegate(string x) { return "?"; })) + ")", Array.ConvertAll(Columns, c => row[c]));
                        Index(db, row);
                    }
                    db.Query("COMMIT");
                } catch { db.Query("ROLLBACK"); throw; }
                // Each source row is read back by id and every column compared with object.Equals,
                // so a missing row or any differing value or type aborts the migration.
                foreach (DataRow source in table.Rows) {
                    DataTable check = db.Query("SELECT " + ColumnList + " FROM journal_article WHERE id=?", source["id"]);
                    if (check.Rows.Count != 1) throw new Exception("轉換筆數核對失敗。");
                    foreach (string c in Columns) if (!object.Equals(source[c], check.Rows[0][c])) throw new Exception("轉換內容核對失敗：" + c);
                }
                if (Convert.ToString(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("資料庫驗證失敗。");
            }
            // Runs after the using block has closed the connection; after a successful move the
            // finally finds no temp file, while after any failure it deletes the partial one.
            File.Move(temp, destination);
            return table.Rows.Count;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static DataRow Read(string path, string id)
    {
        using (SqliteDb db = new SqliteDb(path)) {
            DataTable t = db.Query("SELECT * FROM journal_article WHERE id=?", id);
            // Anything but exactly one row, including an unknown id, is reported as a missing
            // article.
            if (t.Rows.Count != 1) throw new Exception("文章不存在，請重新查詢。");
            DataRow row = t.Rows[0];
            // JournalRich.Read gets the still-open connection; the returned row lives in memory
            // and stays usable after the connection closes.
            JournalRich.Read(db, row);
            return row;
        }
    }

    public static DataTable Years(string path)
    {
        // Distinct years, newest first, returned as strings by Query.
        using (SqliteDb db = new SqliteDb(path)) return db.Query("SELECT DISTINCT year FROM journal_article ORDER BY year DESC");
    }

    /// <summary>
    /// Builds the WHERE clause and appends its parameters to values in the same order as the ?
    /// markers; s is the search table and is referenced only when text holds a non-blank word.
    /// </summary>
    static string Where(string text, string year, int quarter, bool title, List<object> values)
    {
        List<string> parts = new List<string>();
        if (year != null) { parts.Add("a.year=?"); values.Add(year); }
        if (quarter > 0) { parts.Add("a.quarter=?"); values.Add(quarter); }
        string col = title ? "title" : "body";
        foreach (string word in System.Text.RegularExpressions.Regex.Split(Norm(text), @"\s+")) if (word.Length > 0) {
            // Every word must occur as a substring in the chosen column: LIKE is added only for
            // words of three or more characters without % or _, which LIKE would treat as
            // wildcards, while instr checks the literal substring for every word, so "ab" yields
            // only an instr test.
            if (word.Length >= 3 && word.IndexOfAny(new[] { '%', '_' }) < 0) { parts.Add("s." + col + " LIKE ?"); values.Add("%" + word + "%"); }
            parts.Add("instr(s." + col + ",?)>0"); values.Add(word);
        }
        return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts.ToArray());
    }

    public static DataTable Search(string path, string text, string year, int quarter, bool title, int page, int size, out int count, out int total)
    {
        List<object> values = new List<object>();
        string where = Where(text, year, quarter, title, values);
        // The search table is joined only for non-blank text, matching Where, which adds no s
        // conditions when Norm leaves nothing.
        bool indexed = !string.IsNullOrWhiteSpace(text);
        string from = " FROM journal_article a" + (indexed ? " JOIN journal_search s ON s.rowid=a.id" : "");
        using (SqliteDb db = new SqliteDb(path)) {
            // The three reads share one transaction, so total, count and the page come from the
            // same data.
            db.Query("BEGIN");
            try {
                total = int.Parse(Convert.ToString(db.Query("SELECT count(*) FROM journal_article").Rows[0][0]));
                count = int.Parse(Convert.ToString(db.Query("SELECT count(*)" + from + where, values.ToArray()).Rows[0][0]));
                // page is zero-based: page 2 with size 20 binds LIMIT 20 OFFSET 40, after the
                // filter values already in the list.
                values.Add(size); values.Add(page * size);
                DataTable rows = db.Query("SELECT a.id,a.year,a.quarter,a.page,a.title" + from + where + " ORDER BY a.year DESC,a.quarter DESC,a.id LIMIT ? OFFSET ?", values.ToArray());
                db.Query("COMMIT");
                return rows;
            } catch { db.Query("ROLLBACK"); throw; }
        }
    }

    /// <summary>
    /// Requires a title of at most 255 characters after trimming, integer year 1900 to 2100 and
    /// quarter 1 to 4, with both keys present; page, issue_id and toc_section are length-checked
    /// untrimmed only when supplied.
    /// </summary>
    public static void Validate(Dictionary<string, string> fields)
    {
        if (!fields.ContainsKey("title") || string.IsNullOrWhiteSpace(fields["title"]) || fields["title"].Trim().Length > 255) throw new Exception("請輸入標題（最多 255 字）。");
        int y, q; if (!int.TryParse(fields["year"], out y) || y < 1900 || y > 2100 || !int.TryParse(fields["quarter"], out q) || q < 1 || q > 4) throw new Exception("年份或季別不正確。");
        foreach (var limit in new Dictionary<string, int> { { "page", 50 }, { "issue_id", 20 }, { "toc_section", 255 } }) if (fields.ContainsKey(limit.Key) && fields[limit.Key].Length > limit.Value) throw new Exception(limit.Key + " 超過字數限制。");
    }

    public static string Save(string path, DataRow original, Dictionary<string, string> fields)
    {
        Validate(fields);
        // Opening the lock file with FileShare.None makes a second concurrent Save on the same
        // database throw here instead of interleaving; it stays open until the method returns.
        using (FileStream mutex = new FileStream(path + ".editlock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (SqliteDb db = new SqliteDb(path)) {
        string dir = Path.Combine(Path.GetDirectoryName(path), "期刊SQLite備份");
        Directory.CreateDirectory(dir);
        // At most one backup per day: VACUUM INTO writes a full copy only when that day's file is
        // absent.
        string snapshot = Path.Combine(dir, "journal_article_" + DateTime.Now.ToString("yyyyMMdd") + ".db");
        if (!File.Exists(snapshot)) db.Query("VACUUM INTO ?", snapshot);
        JournalRich.Schema(db);
        // IMMEDIATE acquires the write lock before revision comparison and rolls back on any error.
        db.Query("BEGIN IMMEDIATE");
        try {
            string id = null;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // For an edit, the stored revision must equal the one read with original, otherwise
            // another window has saved since and the save is refused; the current row is then
            // copied to journal_history with now as archived_at.
            if (original != null) {
                id = Convert.ToString(original["id"]);
                DataTable rv = db.Query("SELECT revision FROM journal_article WHERE id=?", id);
                if (rv.Rows.Count != 1 || Convert.ToString(rv.Rows[0][0]) != Convert.ToString(original["revision"])) throw new Exception("此文章已被其他視窗修改，請取消編輯並重新選取文章。");
                db.Query("INSERT INTO journal_history SELECT *,? FROM journal_article WHERE id=?", now, id);
            }
            string[] cols = new[] { "title", "year", "quarter", "issue_id", "page", "toc_section", "question", "answer", "article" };
            List<object> values = new List<object>();
            foreach (string c in cols) {
                // Missing fields count as empty and empty values are stored as NULL; title is
                // trimmed, and an empty issue_id is derived from year and quarter, so year 2001
                // and quarter 3 give 2001_Q3.
                string v = fields.ContainsKey(c) ? fields[c] : "";
                if (c == "title") v = v.Trim();
                if (c == "issue_id" && string.IsNullOrWhiteSpace(v)) v = fields["year"] + "_Q" + fields["quarter"];
                values.Add(v.Length == 0 ? (object)DBNull.Value : v);
            }
            values.Add(now);
            // New rows bind 12 values, the 9 columns, updated_at, a generated LOCAL_ master id and
            // created_at, while the other four columns are literals; the new id is read back with
            // last_insert_rowid.
            if (id == null) {
                // The master-article ID is stored independently from the physical row ID.
                values.Add("LOCAL_" + Guid.NewGuid().ToString("N")); values.Add(now);
                db.Query("INSERT INTO journal_article(" + string.Join(",", cols) + ",updated_at,master_article_id,created_at,source_unit_type,content_category,dataset_version,manual_patch_applied) VALUES(" + string.Join(",", new List<string>(System.Linq.Enumerable.Repeat("?", 12)).ToArray()) + ",'manual_article','UNCLASSIFIED','local-sqlite',1)", values.ToArray());
                id = Convert.ToString(db.Query("SELECT last_insert_rowid()").Rows[0][0]);
            } else {
                // The update binds 9 columns, updated_at and the id, marks the row as manually
                // patched and increments revision, so any other holder of the old revision fails
                // the check above.
                values.Add(id);
                db.Query("UPDATE journal_article SET " + string.Join(",", new List<string>(System.Linq.Enumerable.Select(cols, delegate(string f) { return f + "=?"; })).ToArray()) + ",updated_at=?,manual_patch_applied=1,revision=revision+1 WHERE id=?", values.ToArray());
            }
            // Rich content and the search entry are written in the same transaction, the entry
            // rebuilt from the freshly stored row, so a failure in either also rolls back the
            // article change.
            JournalRich.Save(db, id, original, fields);
            Index(db, db.Query("SELECT * FROM journal_article WHERE id=?", id).Rows[0]);
            db.Query("COMMIT");
            return id;
        } catch { db.Query("ROLLBACK"); throw; }
        }
    }

    public static int Position(string path, string id)
    {
        // Zero-based position in the unfiltered list order, counted as the rows sorting before the
        // article; with rows (2001 Q2 id 5), (2001 Q1 id 3), (2000 Q4 id 1), id 3 gives 1, and an
        // unknown id joins no rows and gives 0.
        using (SqliteDb db = new SqliteDb(path)) return int.Parse(Convert.ToString(db.Query("SELECT count(*) FROM journal_article a JOIN journal_article b ON b.id=? WHERE a.year>b.year OR (a.year=b.year AND a.quarter>b.quarter) OR (a.year=b.year AND a.quarter=b.quarter AND a.id<b.id)", id).Rows[0][0]));
    }
}

/*
 * Converts an Access MDB of ICD-10-PCS tables into a SQLite database, then answers lookups against
 * that database. Migrate reads a copy of the MDB through OleDb, rebuilds every user table in a
 * temporary SQLite file and checks each value after it is written back. The file is moved into
 * place only after the integrity check passes and the source fingerprint is unchanged. The lookup
 * methods each open the SQLite file at PathName for a single call. Fields and Labels are parallel
 * arrays indexed by code position 0 to 6.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class PcsStore
{
    /// <summary>
    /// Column names in codespcs, one for each character of the seven-character code, in the same
    /// order as Labels.
    /// </summary>
    public static readonly string[] Fields = new[] { "section", "bodysystem", "operation", "bodypart", "approach", "device", "qualifer" };
    public static readonly string[] Labels = new[] { "部門", "身體系統", "根本手術", "身體部位", "途徑", "裝置", "限定詞" };
    public static string PathName { get { return Path.Combine(AppData.Root, "ICD10_PCS.db"); } }

    public static string Migrate(string source, string target)
    {
        source = Path.GetFullPath(source);
        target = Path.GetFullPath(target);
        if (File.Exists(target)) throw new Exception("PCS SQLite 已存在，未覆蓋。");
        // The random hex part keeps concurrent runs apart, and tempMdb is that same name with .mdb
        // added.
        string hash = JournalStorage.Fingerprint(source), temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp", tempMdb = temp + ".mdb";
        var proof = new StringBuilder();
        // Jet 無法掛載含中文路徑或 .tmp 副檔名；以受控的暫存 MDB 強制唯讀讀取。
        File.Copy(source, tempMdb);
        try
        {
            using (var jet = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + tempMdb + ";Mode=Read;"))
            using (var db = new SqliteDb(temp))
            {
                jet.Open();
                // icd_schema is created before the transaction and records each source column's
                // .NET type name, so the original types stay known after SQLite storage.
                db.Query("CREATE TABLE icd_schema(table_name TEXT,column_name TEXT,type_name TEXT)");
                db.Query("BEGIN IMMEDIATE");
                try
                {
                    foreach (DataRow t in jet.GetSchema("Tables").Rows)
                    {
                        string name = AppData.S(t["TABLE_NAME"]);
                        // Views and Access system tables are skipped.
                        if (AppData.S(t["TABLE_TYPE"]) != "TABLE" || name.StartsWith("MSys")) continue;
                        var dt = new DataTable();
                        using (var ad = new OleDbDataAdapter("SELECT * FROM [" + name.Replace("]", "]]") + "]", jet)) ad.Fill(dt);
                        var columns = dt.Columns.Cast<DataColumn>().ToArray();
                        foreach (var c in columns) db.Query("INSERT INTO icd_schema VALUES(?,?,?)", name, c.ColumnName, c.DataType.FullName);
                        // Strings become case-insensitive TEXT, doubles become REAL, and every
                        // other type becomes INTEGER.
                        db.Query("CREATE TABLE " + IcdSql.Quote(name) + "(" + string.Join(",", columns.Select(c => IcdSql.Quote(c.ColumnName) + " " + (c.DataType == typeof(string) ? "TEXT COLLATE NOCASE" : (c.DataType == typeof(double) ? "REAL" : "INTEGER")))) + ")");
                        db.InsertRows("INSERT INTO " + IcdSql.Quote(name) + " VALUES(" + string.Join(",", columns.Select(c => "?")) + ")", dt);
                        // Rows are read back in rowid order so that row i lines up with the i-th
                        // inserted row for the comparison below.
                        var after = IcdSql.Typed(db, temp, name, db.Query("SELECT * FROM " + IcdSql.Quote(name) + " ORDER BY rowid"));
                        if (dt.Rows.Count != after.Rows.Count) throw new Exception("PCS 筆數不符：" + name);
                        // object.Equals compares both value and type, so any cell whose type
                        // changes on the way back fails the migration.
                        for (int i = 0; i < dt.Rows.Count; i++) foreach (var c in columns) if (!object.Equals(dt.Rows[i][c], after.Rows[i][c.ColumnName])) throw new Exception("PCS 欄位不符：" + name + " / " + i + " / " + c.ColumnName);
                        proof.AppendLine(name + ": " + dt.Rows.Count + " rows; all " + columns.Length + " fields verified.");
                        // The proof file is rewritten after each table, so the tables already
                        // verified stay recorded if a later one throws.
                        File.WriteAllText(target + ".migration.txt", proof.ToString(), System.Text.Encoding.UTF8);
                        dt.Dispose();
                        after.Dispose();
                        GC.Collect();
                    }
                    // The indexes are built only after all tables are loaded. A duplicate code
                    // makes the unique index fail and rolls back the whole import.
                    db.Query("CREATE UNIQUE INDEX pcs_code ON codespcs(code)");
                    db.Query("CREATE INDEX pcs_index_name ON indexpcs(Index_Name)");
                    db.Query("PRAGMA user_version=1");
                    db.Query("COMMIT");
                }
                catch { db.Query("ROLLBACK"); throw; }
                // The integrity check runs after COMMIT, so it checks the data as it was finally
                // written.
                if (AppData.S(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("PCS 完整性檢查失敗。");
            }
            // The fingerprint is taken again to show that the MDB did not change while it was
            // being read.
            if (JournalStorage.Fingerprint(source) != hash) throw new Exception("PCS 原始資料庫已改變。");
            File.Move(temp, target);
            proof.AppendLine("PASS: source MDB unchanged; SQLite integrity_check=ok.");
            return proof.ToString();
        }
        finally
        {
            // Pooled Jet connections are released first so that the copied MDB is not held open
            // when it is deleted.
            OleDbConnection.ReleaseObjectPool();
            if (File.Exists(temp)) File.Delete(temp);
            if (File.Exists(tempMdb))
            {
                // A locked copy does not fail the migration; its path is appended to the proof
                // file instead.
                try { File.Delete(tempMdb); }
                catch (IOException) { File.AppendAllText(target + ".migration.txt", "Temporary source copy cleanup deferred: " + tempMdb + Environment.NewLine); }
            }
        }
    }

    public static DataTable Query(string sql, params object[] args)
    {
        if (!File.Exists(PathName)) throw new Exception("請將 ICD10_PCS.db 放在程式資料夾。");
        using (var db = new SqliteDb(PathName)) return db.Query(sql, args);
    }

    public static DataTable Search(string words, string prefix, int page, out int total)
    {
        // The prefix always binds the first placeholder, so "0D" limits results to codes starting
        // with 0D.
        var args = new List<object> { prefix + "%" };
        var where = new StringBuilder(" WHERE code LIKE ?");
        // Each whitespace-separated word adds its own AND clause. For example, "colon excision"
        // yields two LIKE conditions, and both must match somewhere in the joined text.
        foreach (var w in Regex.Split((words ?? "").Trim(), @"\s+").Where(w => w != ""))
        {
            where.Append(" AND (code||' '||coalesce(longdes,'')||' '||coalesce(chtdes1,'')||' '||coalesce(chtdes2,'')||' '||coalesce(chtdes3,'')||' '||section||' '||bodysystem||' '||operation||' '||bodypart||' '||approach||' '||device||' '||qualifer) LIKE ? ESCAPE '\\'");
            args.Add(Program.Like(w));
        }
        using (var db = new SqliteDb(PathName))
        {
            // The count uses the arguments before the offset is added, so it reports the total
            // across all pages.
            total = Convert.ToInt32(db.Query("SELECT count(*) FROM codespcs" + where, args.ToArray()).Rows[0][0]);
            // Pages start at zero with 100 rows each, so page 2 starts at offset 200.
            args.Add(page * 100);
            return db.Query("SELECT * FROM codespcs" + where + " ORDER BY code LIMIT 100 OFFSET ?", args.ToArray());
        }
    }

    public static DataTable Options(int position, string prefix)
    {
        // The column name is inserted directly into the SQL, so position must be 0 to 6.
        return Query("SELECT DISTINCT " + Fields[position] + " AS value FROM codespcs WHERE code LIKE ? ORDER BY value", prefix + "%");
    }

    public static DataRow Read(string code)
    {
        var rows = Query("SELECT * FROM codespcs WHERE code=?", code);
        // Returns null when there is no match or more than one match.
        return rows.Rows.Count == 1 ? rows.Rows[0] : null;
    }

    public static string Describe(DataRow row)
    {
        var sb = new StringBuilder();
        sb.AppendLine(AppData.S(row["longdes"]));
        foreach (var k in new[] { "chtdes1", "chtdes2", "chtdes3" }) if (!string.IsNullOrWhiteSpace(AppData.S(row[k]))) sb.AppendLine(AppData.S(row[k]));
        for (int i = 0; i < 7; i++) sb.AppendLine("\r\n第 " + (i + 1) + " 碼 · " + Labels[i] + "：" + row[Fields[i]]);
        // Only the text after the first space in operation is looked up in Operation2. For
        // example, "B Excision" queries "Excision".
        string operation = AppData.S(row["operation"]); int sep = operation.IndexOf(' ');
        if (sep >= 0)
        {
            var d = Query("SELECT operationtxt FROM Operation2 WHERE operation=?", operation.Substring(sep + 1));
            foreach (DataRow r in d.Rows) sb.AppendLine("\r\n根本手術定義：" + r[0]);
        }
        return sb.ToString();
    }
}

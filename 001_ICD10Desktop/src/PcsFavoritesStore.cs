/*
 * Keeps named sets of PCS codes in the personal SQLite database. pcs_favorite_sets holds one row
 * per set, unique by department and title, with a revision counter. pcs_favorite_items holds each
 * set's codes at positions 0 to n-1. Save and Delete run inside AppData.Gate and AppData.Tx,
 * archive the prior state into personal_history after a revision check, and then raise Changed.
 * Validate and ReplaceAttached handle a restored backup: the first checks structure and item
 * ordering, and the second copies rows from the imported schema over cleared main tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

internal static class PcsFavoritesStore
{
    public const string Sets = "pcs_favorite_sets", Items = "pcs_favorite_items";
    public static event Action Changed;
    /// <summary>
    /// Only the sets table is looked up, in the sqlite_master of the given schema.
    /// </summary>
    public static bool Exists(SqliteDb db, string schema) { return db.Query("SELECT name FROM " + schema + ".sqlite_master WHERE type='table' AND name=?", Sets).Rows.Count > 0; }
    public static void Create(SqliteDb db)
    {
        db.Query("CREATE TABLE IF NOT EXISTS pcs_favorite_sets(id INTEGER PRIMARY KEY AUTOINCREMENT,department TEXT NOT NULL,title TEXT NOT NULL,memo TEXT NOT NULL DEFAULT '',revision INTEGER NOT NULL DEFAULT 1,updated_at TEXT NOT NULL,UNIQUE(department,title))");
        // The primary key and unique constraint stop a set from holding two codes at one position
        // or the same code twice.
        db.Query("CREATE TABLE IF NOT EXISTS pcs_favorite_items(set_id INTEGER NOT NULL,position INTEGER NOT NULL,code TEXT NOT NULL,PRIMARY KEY(set_id,position),UNIQUE(set_id,code))");
    }
    public static void Validate(SqliteDb db)
    {
        // main records whether the sets table exists and attached whether the items table exists;
        // both lookups run against the main schema.
        bool main = Exists(db, "main"), attached = db.Query("SELECT name FROM sqlite_master WHERE type='table' AND name=?", Items).Rows.Count > 0;
        if (!main && !attached) return;
        if (main != attached) throw new Exception("PCS 常用術式備份缺少主表或代碼明細。");
        var expected = new Dictionary<string,string[]> {
            { Sets, new[]{"id","department","title","memo","revision","updated_at"} },
            { Items, new[]{"set_id","position","code"} }
        };
        foreach (var item in expected)
        {
            // Extra columns are accepted; only a missing expected column fails.
            var columns = new HashSet<string>(db.Query("PRAGMA table_info("+item.Key+")").Rows.Cast<DataRow>().Select(r => AppData.S(r["name"])));
            if (item.Value.Any(c => !columns.Contains(c))) throw new Exception("PCS 常用術式結構不相容："+item.Key);
        }
        // The first query finds items whose set is gone. The second finds sets with no items,
        // positions not starting at 0, gaps, or repeated codes. Example: three codes at positions
        // 0, 1 and 3 give max 3 against count-1 = 2, so the check throws.
        if (db.Query("SELECT 1 FROM pcs_favorite_items i LEFT JOIN pcs_favorite_sets s ON s.id=i.set_id WHERE s.id IS NULL LIMIT 1").Rows.Count > 0 ||
            db.Query("SELECT s.id FROM pcs_favorite_sets s LEFT JOIN pcs_favorite_items i ON i.set_id=s.id GROUP BY s.id HAVING count(i.code)=0 OR min(i.position)<>0 OR max(i.position)<>count(i.code)-1 OR count(DISTINCT i.code)<>count(i.code) LIMIT 1").Rows.Count > 0)
            throw new Exception("PCS 常用術式明細缺漏或順序不完整。");
        foreach (DataRow r in db.Query("SELECT code FROM pcs_favorite_items").Rows)
            if (!Regex.IsMatch(AppData.S(r[0]), @"^[0-9A-HJ-NP-Z]{7}$"))
                throw new Exception("PCS 常用術式包含不完整的代碼。");
    }
    /// <summary>
    /// Splits on whitespace, commas, semicolons and their full-width forms, uppercases each piece,
    /// and keeps the first of any duplicates. Null gives an empty array, and "abc1234；ABC1234"
    /// gives ["ABC1234"].
    /// </summary>
    public static string[] Normalize(string raw) { return Regex.Split(raw ?? "", @"[\s,;，；、]+").Where(c => c.Length>0).Select(c => c.ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
    public static string[] CheckCodes(string raw)
    {
        string[] codes = Normalize(raw);
        if (codes.Length == 0) throw new Exception("術式至少需要一筆完整 PCS 代碼。");
        foreach (string code in codes)
            if (!Regex.IsMatch(code, @"^[0-9A-HJ-NP-Z]{7}$") || PcsStore.Read(code) == null)
                throw new Exception("不是目前 PCS 資料庫中的完整七碼："+code);
        return codes;
    }
    /// <summary>
    /// Has the same column names List returns, so the result has the same shape before any set
    /// exists.
    /// </summary>
    static DataTable Empty() { DataTable t = new DataTable();
        foreach (string c in new[]{ "id", "department", "title", "memo", "revision", "updated_at", "pcs_count", "pcs_codes" }) t.Columns.Add(c); return t; }
    public static DataTable List(string department, string query)
    {
        using (SqliteDb db = new SqliteDb(AppData.Personal))
        {
            if (!Exists(db, "main")) return Empty();
            // The inner query computes pcs_count and a space-joined pcs_codes, so the outer WHERE
            // can filter on the codes as well.
            string sql = "SELECT * FROM (SELECT s.*,(SELECT count(*) FROM pcs_favorite_items WHERE set_id=s.id) AS pcs_count,(SELECT group_concat(code,' ') FROM (SELECT code FROM pcs_favorite_items WHERE set_id=s.id ORDER BY position)) AS pcs_codes FROM pcs_favorite_sets s)";
            var clauses = new List<string>(); var p = new List<object>();
            if (!string.IsNullOrWhiteSpace(department)) { clauses.Add("department=?"); p.Add(department); }
            // Each word must occur as a case-insensitive substring; instr applies no wildcard
            // characters.
            foreach (string word in Regex.Split(query.Trim(), @"\s+"))
                if (word.Length > 0) { clauses.Add("instr(lower(title||' '||memo||' '||department||' '||coalesce(pcs_codes,'')),lower(?))>0"); p.Add(word); }
            return db.Query(sql + (clauses.Count==0 ? "" : " WHERE "+string.Join(" AND ", clauses)) + " ORDER BY department,title,id", p.ToArray());
        }
    }
    public static DataRow Read(long id) { using (SqliteDb db = new SqliteDb(AppData.Personal)) { DataTable t = db.Query("SELECT * FROM pcs_favorite_sets WHERE id=?", id); if (t.Rows.Count != 1) throw new Exception("術式已刪除，請重新查詢。"); return t.Rows[0]; } }
    public static string[] Codes(long id) { using (SqliteDb db = new SqliteDb(AppData.Personal)) return db.Query("SELECT code FROM pcs_favorite_items WHERE set_id=? ORDER BY position", id).Rows.Cast<DataRow>().Select(r => AppData.S(r[0])).ToArray(); }
    /// <summary>
    /// Re-reads the set and compares its revision with the copy the caller loaded. A mismatch means
    /// another save has happened since, and the method throws before writing. The row and its
    /// ordered codes are then stored in personal_history as JSON.
    /// </summary>
    static void Archive(SqliteDb db, DataRow original, string action)
    {
        DataTable rows = db.Query("SELECT * FROM pcs_favorite_sets WHERE id=?", original["id"]);
        if (rows.Rows.Count != 1 || AppData.S(rows.Rows[0]["revision"]) != AppData.S(original["revision"])) throw new Exception("術式已被其他視窗修改，請重新載入。");
        Dictionary<string, object> data = AppData.Row(rows.Rows[0]);
        data["codes"] = db.Query("SELECT code FROM pcs_favorite_items WHERE set_id=? ORDER BY position", original["id"]).Rows.Cast<DataRow>().Select(r => AppData.S(r[0])).ToArray();
        db.Query("INSERT INTO personal_history VALUES(?,?,?,?,?,?)", Sets, original["id"], original["revision"], AppData.Json.Serialize(data), action, AppData.Now);
    }
    public static long Save(DataRow original, string department, string title, string raw, string memo)
    {
        if (string.IsNullOrWhiteSpace(title)) throw new Exception("請輸入項目或術式名稱。");
        string[] codes = CheckCodes(raw);
        // A blank department becomes a fixed placeholder; otherwise it is trimmed.
        department = string.IsNullOrWhiteSpace(department) ? "未分類" : department.Trim();
        title = title.Trim();
        long id = 0;
        lock (AppData.Gate) { AppData.Daily(AppData.Personal); using (SqliteDb db = new SqliteDb(AppData.Personal)) AppData.Tx(db, () => {
            // Creates the tables on the first save.
            Create(db);
            DataTable duplicate = db.Query("SELECT id FROM pcs_favorite_sets WHERE department=? AND title=?", department, title);
            // A matching department and title is allowed only when it belongs to the set being
            // edited. Example: renaming set 5 to a title held by set 7 throws.
            if (duplicate.Rows.Count > 0 && (original == null || AppData.S(duplicate.Rows[0][0]) != AppData.S(original["id"])))
                throw new Exception("同科別已有此術式名稱；可選擇加入現有術式。");
            // A new set takes revision 1 from the column default, and its id comes from
            // last_insert_rowid.
            if (original == null) { db.Query("INSERT INTO pcs_favorite_sets(department,title,memo,updated_at) VALUES(?,?,?,?)", department, title, memo, AppData.Now); id = Convert.ToInt64(db.Query("SELECT last_insert_rowid()").Rows[0][0]); }
            else { Archive(db, original, "update"); id = Convert.ToInt64(original["id"]);
                db.Query("UPDATE pcs_favorite_sets SET department=?,title=?,memo=?,revision=revision+1,updated_at=? WHERE id=?", department,title,memo,AppData.Now,id);
                db.Query("DELETE FROM pcs_favorite_items WHERE set_id=?", id); }
            db.Query("INSERT OR IGNORE INTO departments VALUES(?)", department);
            // Codes are written at positions 0 to n-1 in the order Normalize returned, which
            // matches what Validate requires.
            for (int i=0;i<codes.Length;i++) db.Query("INSERT INTO pcs_favorite_items VALUES(?,?,?)", id, i, codes[i]);
        }); }
        // Changed is raised only after the lock is released and the transaction has run.
        Notify(); return id;
    }
    public static void Delete(DataRow original)
    {
        lock (AppData.Gate) { AppData.Daily(AppData.Personal); using (SqliteDb db = new SqliteDb(AppData.Personal)) AppData.Tx(db, () => {
            // Archiving runs before the deletes so the snapshot still includes the codes.
            Archive(db, original, "delete");
            db.Query("DELETE FROM pcs_favorite_items WHERE set_id=?", original["id"]);
            db.Query("DELETE FROM pcs_favorite_sets WHERE id=?", original["id"]);
        }); }
        Notify();
    }
    public static void Clear(SqliteDb db)
    {
        if (!Exists(db, "main")) return;
        db.Query("DELETE FROM pcs_favorite_items"); db.Query("DELETE FROM pcs_favorite_sets");
    }
    public static void ReplaceAttached(SqliteDb db)
    {
        // The main tables are emptied even when the imported schema has no sets table. Ids and
        // revisions are copied unchanged.
        Create(db); Clear(db); if (!Exists(db, "imported")) return;
        db.Query("INSERT INTO pcs_favorite_sets SELECT id,department,title,memo,revision,updated_at FROM imported.pcs_favorite_sets");
        db.Query("INSERT INTO pcs_favorite_items SELECT set_id,position,code FROM imported.pcs_favorite_items");
    }
    public static void Notify() { if (Changed != null) Changed(); }
}

/// <summary>
/// A display entry pairing a set id with its label; ToString returns Text, so list controls show
/// the label.
/// </summary>
internal class PcsFavoriteChoice
{
    public long Id;
    public string Text;
    public override string ToString() { return Text; }
}

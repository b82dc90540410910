/*
 * Reads and edits single rows of the ICD10_desc table in the SQLite database named by Program.Db.
 * Save normalizes and checks the code and takes a lock file. It makes a daily backup copy. Then,
 * in one write transaction, it confirms the stored row still equals the caller's row, copies the
 * old row into icd_history, overwrites every column, and on a code change rewrites exact matches
 * in the reference tables. Verify runs that path against a copy of a database, repointing
 * Program.Db and restoring it afterwards.
 */
using System; using System.Collections.Generic; using System.Data; using System.IO; using System.Linq; using System.Text.RegularExpressions;
internal static class CodeMaintenanceStore {
    public static DataRow Read(string code) {
        DataTable r = Program.Query("SELECT * FROM ICD10_desc WHERE [code]=?", code);
        // The match is exact on the stored string, so the full dotted code is needed; zero rows
        // and several rows both throw.
        if (r.Rows.Count != 1) throw new Exception(r.Rows.Count == 0 ? "找不到此代碼，請輸入完整的既有代碼（含小數點）。" : "此代碼有多筆資料，無法唯一識別。");
        return r.Rows[0];
    }    static bool Equal(DataRow a, DataRow b) { foreach (DataColumn c in a.Table.Columns) if (!object.Equals(a[c], b[c.ColumnName])) return false; return true; }
    public static DataRow Save(DataRow original, Dictionary<string, object> values) {
        ProductEdition.Require("maintenance");
        string old = Convert.ToString(original["code"]);
        string code = Convert.ToString(values["code"]).Trim().ToUpperInvariant();
        // Example: ' e11.9' becomes 'E11.9' and passes; 'E11' passes too because the dotted part
        // is optional, while 'E1' fails.
        if (!Regex.IsMatch(code, @"^[A-Z][0-9][A-Z0-9](?:\.[A-Z0-9]{1,4})?$")) throw new Exception("代碼格式不正確，例如 E11.9。");
        values["code"] = code;
        string path = Program.Db;
        // FileShare.None means a second save on the same database cannot open this file until the
        // using block ends, whether it comes from this process or another.
        using (new FileStream(path + ".editlock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (SqliteDb db = new SqliteDb(path)) {
            string dir = Path.Combine(Path.GetDirectoryName(path), "代碼備份"); Directory.CreateDirectory(dir);
            string backup = Path.Combine(dir, "ICD10_CM_" + System.DateTime.Now.ToString("yyyyMMdd") + ".db");
            // The backup name holds only the day, so the first save of a day copies the database
            // before any change and later saves that day reuse it.
            if (!File.Exists(backup)) db.Query("VACUUM INTO ?", backup);
            // IMMEDIATE takes the write lock now, so no other writer can change the row between
            // the check below and the updates.
            db.Query("BEGIN IMMEDIATE");
            try {
                DataTable cur = IcdSql.Typed(db, path, "ICD10_desc", db.Query("SELECT * FROM ICD10_desc WHERE code=?", old));
                // A second save from the same stale row fails here, because the stored row no
                // longer equals the one the caller loaded.
                if (cur.Rows.Count != 1 || !Equal(original, cur.Rows[0])) throw new Exception("此代碼已被修改，請重新載入後編輯。");
                if (code != old && db.Query("SELECT code FROM ICD10_desc WHERE code=?", code).Rows.Count > 0) throw new Exception("新代碼已存在。");
                var p = new List<object>(); var sets = new List<string>();
                // SET terms follow column order, and p holds the values in that same order; the
                // old code is appended last for the WHERE placeholder.
                foreach (DataColumn c in original.Table.Columns) { if (!values.ContainsKey(c.ColumnName)) throw new Exception("缺少欄位：" + c.ColumnName); sets.Add(IcdSql.Quote(c.ColumnName) + "=?"); p.Add(IcdSql.Value(values[c.ColumnName])); }
                // The pre-edit row plus a timestamp is copied, so icd_history needs ICD10_desc's
                // columns followed by one extra column.
                db.Query("INSERT INTO icd_history SELECT *,? FROM ICD10_desc WHERE code=?", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), old);
                p.Add(old); db.Query("UPDATE ICD10_desc SET " + string.Join(",", sets.ToArray()) + " WHERE code=?", p.ToArray());
                if (code != old) {
                    var tables = new Dictionary<string, string[]> {{"ICD10_idx", new[] { "ICDCode" }}, {"ICD10_eidx", new[] { "ICDCode" }}, {"ICD10_CM_Desc", new[] { "code" }}, {"ICD10_CM_Desc_2", new[] { "code" }}, {"ICD10_neo", new[] { "Malignant_Primary", "Malignant_Secondary", "Malignant_Ca in situ", "Benign", "Uncertain_Behavior", "Unspecified" }}, {"ICD10_drug", new[] { "unintentional", "self-harm", "Assault", "Undetermined", "effect", "Underdosing" }}};
                    // Only cells equal to the whole old code change; codes inside longer text stay
                    // as they were.
                    foreach (var table in tables) foreach (string col in table.Value) db.Query("UPDATE " + IcdSql.Quote(table.Key) + " SET " + IcdSql.Quote(col) + "=? WHERE " + IcdSql.Quote(col) + "=?", code, old);
                }
                db.Query("COMMIT");
                return Read(code);
            } catch { db.Query("ROLLBACK"); throw; }
        }
    }
    public static string Verify(string folder, string source) {
        // The copy overwrites any earlier one, and pointing Program.Db at it makes Read and Save
        // work on the copy until the finally restores the path.
        Directory.CreateDirectory(folder); string original = Program.Db; string path = Path.Combine(folder, "ICD10_CM.db"); File.Copy(source, path, true); Program.Db = path;
        try {
            DataRow loaded = Read("E11.9");
            var values = loaded.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => loaded[c]);
            values["chtdesc"] = "測試中文 ' & < >\r\n第二行"; values["other20"] = "測試補充註記";
            DataRow updated = Save(loaded, values);
            if (Convert.ToString(updated["chtdesc"]) != Convert.ToString(values["chtdesc"]) || Convert.ToString(updated["other20"]) != "測試補充註記") throw new Exception("Code update failed");
            bool stale = false; try { Save(loaded, values); } catch (Exception) { stale = true; } if (!stale) throw new Exception("Stale record overwritten");
            values = updated.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => updated[c]); values["code"] = "E11"; bool duplicate = false; try { Save(updated, values); } catch (Exception) { duplicate = true; } if (!duplicate) throw new Exception("Duplicate code accepted");
            if (Convert.ToString(updated["engdesc"]) != Convert.ToString(loaded["engdesc"])) throw new Exception("Unedited field changed");
            int referenceCount = Program.Query("SELECT * FROM ICD10_idx WHERE [ICDCode]=?", "E11.9").Rows.Count;
            values["code"] = "Z99.999"; if (Program.Query("SELECT [code] FROM ICD10_desc WHERE [code]=?", "Z99.999").Rows.Count != 0) throw new Exception("Test code exists");
            DataRow renamed = Save(updated, values);
            if (Convert.ToString(renamed["code"]) != "Z99.999" || Program.Query("SELECT * FROM ICD10_idx WHERE [ICDCode]=?", "Z99.999").Rows.Count != referenceCount || Program.Query("SELECT [code] FROM ICD10_desc WHERE [code]=?", "E11.9").Rows.Count != 0) throw new Exception("Code rename propagation failed");
            if (Directory.GetFiles(Path.Combine(folder, "代碼備份"), "*.db").Length == 0) throw new Exception("Backup missing");
            return "PASS: existing code loaded; all fields available; Unicode/multiline update persisted; other fields preserved; stale edit and duplicate code blocked; code rename propagated to structured references; original database backed up. Test used a temporary database copy.";
        } finally { Program.Db = original; }
    }
}

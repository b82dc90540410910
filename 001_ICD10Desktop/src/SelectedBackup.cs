/*
 * Exports a chosen subset of favorites, notes and journal data, either as a folder of SQLite files
 * or as a zip, and imports such files back. On export, Snapshots copies the live databases under
 * AppData.Gate, FilterPersonal deletes the unselected rows, WriteMarker records the chosen parts
 * in each copy, and the copies are validated. ExportDb and ExportZip then move the result into
 * place through a ".partial" name. On import, Inspect classifies each file by its tables and
 * marker, and Import merges the inputs into copies of the live databases. It packs those copies as
 * a version-1 zip for BackupService.Restore. RestoreZip checks a version-2 zip strictly, extracts
 * it and passes the files to Import.
 */
using ICD10;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class SelectedBackup
{
    /// <summary>
    /// Inspect looks up this table name, but WriteMarker, StripMarker and MergePersonal spell the
    /// same name literally in SQL, so a rename must change all of them.
    /// </summary>
    private const string Marker = "icd_export_selection";

    /// <summary>
    /// Each selected part contributes its display name in a fixed order (favorites, notes,
    /// journal), and unselected parts become null and are filtered out. None therefore yields an
    /// empty string. ExportZip stores the result as parts_label.
    /// </summary>
    public static string Label(BackupParts parts)
    {
        return string.Join("、", new[]
        {
            (parts & BackupParts.Favorites) != 0 ? "常用代碼（CM 與 PCS 術式）" : null,
            (parts & BackupParts.Notes) != 0 ? "筆記（含圖片）" : null,
            (parts & BackupParts.Journal) != 0 ? "期刊（含格式）" : null
        }.Where(s => s != null));
    }

    private static void Require(BackupParts parts)
    {
        // This also guards integers read back from markers and zip info, since a value with any
        // bit outside All is rejected along with None.
        if (parts == BackupParts.None || (parts & ~BackupParts.All) != 0) throw new Exception("請至少勾選一項資料：常用代碼、筆記或期刊。");
    }

    /// <summary>
    /// Favorites and notes share one file, so personal.db is listed once for either. Journal always
    /// comes first: for example, Notes|Journal gives ["journal_article.db","personal.db"].
    /// RestoreZip compares a zip's databases list to this array with SequenceEqual, so the order
    /// matters.
    /// </summary>
    private static string[] Names(BackupParts parts)
    {
        var names = new List<string>();
        if ((parts & BackupParts.Journal) != 0) names.Add("journal_article.db");
        if ((parts & (BackupParts.Favorites | BackupParts.Notes)) != 0) names.Add("personal.db");
        return names.ToArray();
    }

    private static string Work(string kind)
    {
        // The GUID keeps concurrent operations apart. Callers pair this with RemoveWork in a
        // finally block.
        var work = Path.Combine(AppData.Root, "." + kind + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        return work;
    }

    private static string Stamp()
    {
        // The six GUID characters keep two exports in the same millisecond from sharing a name,
        // which would make FileMode.CreateNew or Directory.Move fail.
        return DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    private static void RemoveWork(string path)
    {
        BackupService.DeleteWork(path);
    }

    private static void WriteMarker(string file, BackupParts parts)
    {
        using (var db = new SqliteDb(file))
        {
            // Any existing marker is replaced, because Inspect rejects a marker table unless it
            // holds exactly one row with version 1.
            db.Query("DROP TABLE IF EXISTS icd_export_selection");
            db.Query("CREATE TABLE icd_export_selection(parts INTEGER NOT NULL,version INTEGER NOT NULL)");
            db.Query("INSERT INTO icd_export_selection VALUES(?,1)", (int)parts);
        }
    }

    private static void StripMarker(string file)
    {
        using (var db = new SqliteDb(file)) db.Query("DROP TABLE IF EXISTS icd_export_selection");
    }

    private static void KeepImages(SqliteDb db)
    {
        var ids = new HashSet<string>();
        // The image ids are gathered from both current note HTML and archived note history, so
        // images used only by old note revisions are kept.
        foreach (DataRow r in db.Query("SELECT html AS content FROM notes UNION ALL SELECT record AS content FROM personal_history WHERE kind='notes'").Rows)
            foreach (Match m in Regex.Matches(AppData.S(r[0]), @"note-image:([a-f0-9]{64})")) ids.Add(m.Groups[1].Value);
        // Each unreferenced image is deleted separately. If notes were emptied, no ids are found
        // and every image row goes.
        foreach (DataRow r in db.Query("SELECT id FROM images").Rows) if (!ids.Contains(AppData.S(r[0]))) db.Query("DELETE FROM images WHERE id=?", r[0]);
    }

    /// <summary>
    /// When both favorites and notes are selected, the snapshot is left untouched. Otherwise the
    /// deletions run in one AppData.Tx transaction, and VACUUM follows outside it, because SQLite
    /// cannot vacuum inside a transaction. VACUUM rebuilds the file without the deleted rows.
    /// </summary>
    private static void FilterPersonal(string file, BackupParts parts)
    {
        if ((parts & (BackupParts.Favorites | BackupParts.Notes)) == (BackupParts.Favorites | BackupParts.Notes)) return;
        using (var db = new SqliteDb(file))
        {
            // sqlite_sequence exists only once some table uses AUTOINCREMENT, and deleting from it
            // would fail if it were absent, so its presence is checked once before the
            // transaction.
            var sequence = db.Query("SELECT name FROM sqlite_master WHERE name='sqlite_sequence'").Rows.Count > 0;
            AppData.Tx(db, delegate
            {
                if ((parts & BackupParts.Favorites) == 0)
                {
                    PcsFavoritesStore.Clear(db);
                    db.Query("DELETE FROM personal_history WHERE kind='pcs_favorite_sets'");
                    db.Query("DELETE FROM favorites");
                    db.Query("DELETE FROM personal_history WHERE kind='favorites'");
                    // This resets the AUTOINCREMENT counters of the tables just emptied.
                    if (sequence) db.Query("DELETE FROM sqlite_sequence WHERE name IN ('favorites','pcs_favorite_sets')");
                }
                if ((parts & BackupParts.Notes) == 0)
                {
                    db.Query("DELETE FROM notes");
                    db.Query("DELETE FROM personal_history WHERE kind='notes'");
                    if (sequence) db.Query("DELETE FROM sqlite_sequence WHERE name='notes'");
                }
                // History of any other kind is dropped whatever the selection is.
                db.Query("DELETE FROM personal_history WHERE kind NOT IN ('notes','favorites','pcs_favorite_sets')");
                KeepImages(db);
                if ((parts & (BackupParts.Favorites | BackupParts.Notes)) != (BackupParts.Favorites | BackupParts.Notes))
                {
                    // The departments table is rebuilt from the departments still used by the
                    // remaining favorites, notes and, if that table exists in main, the PCS
                    // favorite sets.
                    db.Query("DELETE FROM departments");
                    db.Query("INSERT OR IGNORE INTO departments SELECT department FROM favorites UNION SELECT department FROM notes"
                        + (PcsFavoritesStore.Exists(db, "main") ? " UNION SELECT department FROM pcs_favorite_sets" : ""));
                }
            });
            db.Query("VACUUM");
        }
    }

    /// <summary>
    /// AppData.Gate plus a BEGIN IMMEDIATE write lock on both live databases keeps either file from
    /// being written mid-copy, so the copies reflect one point in time. The transactions only take
    /// locks and are rolled back. Validate always receives two files: the exported copy for each
    /// selected side and the live database for the other.
    /// </summary>
    private static void Snapshots(string destination, BackupParts parts)
    {
        lock (AppData.Gate)
        {
            using (var journal = new SqliteDb(AppData.Journal))
            using (var personal = new SqliteDb(AppData.Personal))
            {
                // The journal is locked first and released last. If personal's BEGIN fails, the
                // outer finally still rolls back the journal.
                journal.Query("BEGIN IMMEDIATE");
                try
                {
                    personal.Query("BEGIN IMMEDIATE");
                    try
                    {
                        foreach (var n in Names(parts)) SqliteDb.CopySnapshot(Path.Combine(AppData.Root, n), Path.Combine(destination, n));
                    }
                    finally { personal.Query("ROLLBACK"); }
                }
                finally { journal.Query("ROLLBACK"); }
            }
            if ((parts & (BackupParts.Favorites | BackupParts.Notes)) != 0)
                FilterPersonal(Path.Combine(destination, "personal.db"), parts);
            // The journal file is marked Journal alone, and the personal file gets only the
            // favorites and notes bits. For example, Favorites|Journal marks personal.db as
            // Favorites.
            foreach (var n in Names(parts)) WriteMarker(Path.Combine(destination, n), n == "journal_article.db" ? BackupParts.Journal : parts & (BackupParts.Favorites | BackupParts.Notes));
            BackupService.Validate(
                (parts & BackupParts.Journal) != 0 ? Path.Combine(destination, "journal_article.db") : AppData.Journal,
                (parts & (BackupParts.Favorites | BackupParts.Notes)) != 0 ? Path.Combine(destination, "personal.db") : AppData.Personal);
        }
    }

    /// <summary>
    /// The copies are assembled in folder.partial and renamed, so the final folder appears only
    /// when complete. After a successful move the partial folder no longer exists, so the finally
    /// block removes only leftovers from a failure, plus the work folder.
    /// </summary>
    public static string ExportDb(string folder, BackupParts parts)
    {
        Require(parts);
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var work = Work("export-db");
        var final = Path.Combine(folder, "ICD資料匯出_" + Stamp());
        var partial = final + ".partial";
        try
        {
            Snapshots(work, parts);
            Directory.CreateDirectory(partial);
            foreach (var n in Names(parts)) File.Copy(Path.Combine(work, n), Path.Combine(partial, n));
            Directory.Move(partial, final);
            return final;
        }
        finally
        {
            if (Directory.Exists(partial)) Directory.Delete(partial, true);
            RemoveWork(work);
        }
    }

    public static string ExportZip(string folder, BackupParts parts)
    {
        Require(parts);
        // A full selection is handed to BackupService.Export rather than built as a version-2 zip.
        if (parts == BackupParts.All) return BackupService.Export(folder);
        Directory.CreateDirectory(folder);
        var work = Work("export-zip");
        var final = Path.Combine(folder, "ICD資料備份_" + Stamp() + ".zip");
        var partial = final + ".partial";
        try
        {
            Snapshots(work, parts);
            // CreateNew throws instead of overwriting if a partial file already exists.
            using (var stream = new FileStream(partial, FileMode.CreateNew))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var n in Names(parts)) zip.CreateEntryFromFile(Path.Combine(work, n), n, CompressionLevel.Optimal);
                // No BOM is written. Version 2 is what ZipParts, IsSelective and RestoreZip read
                // as a selective backup, and they read parts and databases back from this object.
                using (var writer = new StreamWriter(zip.CreateEntry("backup_info.json").Open(), new UTF8Encoding(false)))
                    writer.Write(AppData.Json.Serialize(new { version = 2, created_at = AppData.Now, databases = Names(parts), parts = (int)parts, parts_label = Label(parts) }));
            }
            File.Move(partial, final);
            return final;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
            RemoveWork(work);
        }
    }

    /// <summary>
    /// The file must exist, be at least 16 bytes and pass integrity_check. Exactly one of the
    /// journal table or the notes-plus-favorites tables must be present, so a file with both or
    /// neither is rejected.
    /// </summary>
    public static BackupInput Inspect(string file)
    {
        file = Path.GetFullPath(file);
        if (!File.Exists(file) || new FileInfo(file).Length < 16) throw new Exception("找不到有效的 DB 檔案：" + file);
        using (var db = new SqliteDb(file))
        {
            if (AppData.S(db.Query("PRAGMA integrity_check").Rows[0][0]) != "ok") throw new Exception("DB 完整性檢查失敗：" + file);
            var tables = new HashSet<string>(db.Query("SELECT name FROM sqlite_master WHERE type='table'").Rows.Cast<DataRow>().Select(r => AppData.S(r[0])), StringComparer.OrdinalIgnoreCase);
            bool journal = tables.Contains("journal_article"), personal = tables.Contains("notes") && tables.Contains("favorites");
            if (journal == personal) throw new Exception("請選擇期刊或個人資料 DB；不接受 CM／PCS 代碼資料庫。");
            // Without a marker, a file counts as its whole side. A marker narrows that: for
            // example, a personal file marked Notes yields Parts = Notes, so Import replaces only
            // notes.
            var parts = journal ? BackupParts.Journal : BackupParts.Favorites | BackupParts.Notes;
            if (tables.Contains(Marker))
            {
                var marker = db.Query("SELECT parts,version FROM icd_export_selection");
                if (marker.Rows.Count != 1 || Convert.ToInt32(marker.Rows[0]["version"]) != 1) throw new Exception("DB 匯出標記不相容。");
                parts = (BackupParts)Convert.ToInt32(marker.Rows[0]["parts"]); Require(parts);
                // A journal file must be marked exactly Journal, and a personal file must not
                // carry the Journal bit.
                if ((journal && parts != BackupParts.Journal) || (personal && (parts & BackupParts.Journal) != 0)) throw new Exception("DB 類型與匯出資料標記不一致。");
            }
            if (personal) PersonalStore.Validate(db);
            return new BackupInput { Path = file, Name = journal ? "journal_article.db" : "personal.db", Parts = parts };
        }
    }

    /// <summary>
    /// Parts are OR-ed across files, and any overlap is rejected. Two unmarked personal files
    /// clash, while one marked Favorites and one marked Notes pass. A path equal to a live database
    /// under AppData.Root is refused; the comparison is case-insensitive.
    /// </summary>
    private static BackupParts InspectMany(string[] files)
    {
        var seen = BackupParts.None;
        foreach (var f in files)
        {
            var input = Inspect(f);
            if ((seen & input.Parts) != 0) throw new Exception("同一資料類別被重複選取，請分開匯入。");
            if (string.Equals(input.Path, Path.GetFullPath(Path.Combine(AppData.Root, input.Name)), StringComparison.OrdinalIgnoreCase)) throw new Exception("選取的是目前使用中的資料庫。");
            seen |= input.Parts;
        }
        Require(seen);
        return seen;
    }

    public static BackupParts PartsOf(string[] files) { return InspectMany(files); }

    /// <summary>
    /// With both favorites and notes selected, the incoming file replaces the target wholesale and
    /// its marker is stripped. Otherwise the file is attached and, within one transaction, only the
    /// selected categories and their history are replaced. Imported departments are added without
    /// removing existing ones. DETACH runs after the transaction has finished.
    /// </summary>
    private static void MergePersonal(string incoming, string target, BackupParts parts)
    {
        if ((parts & (BackupParts.Favorites | BackupParts.Notes)) == (BackupParts.Favorites | BackupParts.Notes))
        {
            SqliteDb.CopySnapshot(incoming, target); StripMarker(target); return;
        }
        using (var db = new SqliteDb(target))
        {
            db.Query("ATTACH DATABASE ? AS imported", incoming);
            try
            {
                AppData.Tx(db, delegate
                {
                    if ((parts & BackupParts.Favorites) != 0)
                    {
                        // PCS favorite sets are replaced first, then their history, then plain
                        // favorites, so all favorites data comes from the import together.
                        PcsFavoritesStore.ReplaceAttached(db);
                        db.Query("DELETE FROM personal_history WHERE kind='pcs_favorite_sets'");
                        db.Query("INSERT INTO personal_history(kind,id,revision,record,action,archived_at) SELECT kind,id,revision,record,action,archived_at FROM imported.personal_history WHERE kind='pcs_favorite_sets'");
                        db.Query("DELETE FROM favorites");
                        db.Query("DELETE FROM personal_history WHERE kind='favorites'");
                        db.Query("INSERT INTO favorites(id,department,code,memo,revision) SELECT id,department,code,memo,revision FROM imported.favorites");
                        db.Query("INSERT INTO personal_history(kind,id,revision,record,action,archived_at) SELECT kind,id,revision,record,action,archived_at FROM imported.personal_history WHERE kind='favorites'");
                    }
                    if ((parts & BackupParts.Notes) != 0)
                    {
                        db.Query("DELETE FROM notes");
                        db.Query("DELETE FROM personal_history WHERE kind='notes'");
                        db.Query("INSERT INTO notes(id,department,title,html,body,revision,updated_at) SELECT id,department,title,html,body,revision,updated_at FROM imported.notes");
                        db.Query("INSERT INTO personal_history(kind,id,revision,record,action,archived_at) SELECT kind,id,revision,record,action,archived_at FROM imported.personal_history WHERE kind='notes'");
                        // Existing image ids win on conflict. KeepImages then prunes images that
                        // no note or note history references after the swap.
                        db.Query("INSERT OR IGNORE INTO images(id,png) SELECT id,png FROM imported.images");
                        KeepImages(db);
                    }
                    db.Query("INSERT OR IGNORE INTO departments SELECT name FROM imported.departments");
                    db.Query("DROP TABLE IF EXISTS icd_export_selection");
                });
            }
            finally { db.Query("DETACH DATABASE imported"); }
        }
    }

    /// <summary>
    /// The originals are checked before taking the lock. Under AppData.Gate, each input is copied
    /// into the work folder and inspected again, so later steps use a stable copy. Each input is
    /// validated against the live counterpart of the other side. Both live databases are
    /// snapshotted, the selected data is merged in, the pair is validated, and a version-1 zip of
    /// both goes to BackupService.Restore. Unselected data therefore comes from the live snapshot.
    /// </summary>
    public static string Import(string[] files)
    {
        InspectMany(files);
        lock (AppData.Gate)
        {
            BackupService.Recover();
            var incoming = Work("selected-import");
            try
            {
                var inputs = new List<BackupInput>();
                int i = 0;
                foreach (var file in files)
                {
                    var copied = Path.Combine(incoming, "input" + i++ + ".db");
                    SqliteDb.CopySnapshot(file, copied);
                    inputs.Add(Inspect(copied));
                }
                var all = BackupParts.None;
                foreach (var input in inputs)
                {
                    if ((all & input.Parts) != 0) throw new Exception("DB 資料類別重複。");
                    all |= input.Parts;
                    BackupService.Validate(input.Name == "journal_article.db" ? input.Path : AppData.Journal, input.Name == "personal.db" ? input.Path : AppData.Personal);
                }
                foreach (var name in BackupService.Names) SqliteDb.CopySnapshot(Path.Combine(AppData.Root, name), Path.Combine(incoming, name));
                foreach (var input in inputs)
                {
                    var merged = Path.Combine(incoming, input.Name);
                    // Two personal inputs, one for favorites and one for notes, merge one after
                    // the other into the same file.
                    if (input.Name == "personal.db") MergePersonal(input.Path, merged, input.Parts);
                    else { SqliteDb.CopySnapshot(input.Path, merged); StripMarker(merged); }
                }
                // The merged pair is validated together before anything is packed for restore.
                BackupService.Validate(Path.Combine(incoming, "journal_article.db"), Path.Combine(incoming, "personal.db"));
                var zipPath = Path.Combine(incoming, "restore.zip");
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (var name in BackupService.Names) zip.CreateEntryFromFile(Path.Combine(incoming, name), name, CompressionLevel.Optimal);
                    using (var writer = new StreamWriter(zip.CreateEntry("backup_info.json").Open(), new UTF8Encoding(false)))
                        writer.Write(AppData.Json.Serialize(new { version = 1, databases = BackupService.Names }));
                }
                return BackupService.Restore(zipPath);
            }
            finally { RemoveWork(incoming); }
        }
    }

    private static Dictionary<string, object> ReadInfo(ZipArchive zip)
    {
        // Exactly one info entry is accepted, with an uncompressed length of at most 64 KiB,
        // before it is read into memory.
        var entries = zip.Entries.Where(e => e.FullName == "backup_info.json").ToArray();
        if (entries.Length != 1 || entries[0].Length > 65536) throw new Exception("備份標記缺失或不正確。");
        using (var reader = new StreamReader(entries[0].Open())) return AppData.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }

    public static BackupParts ZipParts(string file)
    {
        using (var zip = ZipFile.OpenRead(file))
        {
            var info = ReadInfo(zip); var version = Convert.ToInt32(info["version"]);
            // Version 1 means a full backup, so All is returned without reading parts.
            if (version == 1) return BackupParts.All; if (version != 2) throw new Exception("備份版本不相容。");
            var parts = (BackupParts)Convert.ToInt32(info["parts"]); Require(parts); return parts;
        }
    }

    public static bool IsSelective(string file)
    {
        // A zip without a valid single info entry throws through ReadInfo rather than returning
        // false.
        using (var zip = ZipFile.OpenRead(file)) return Convert.ToInt32(ReadInfo(zip)["version"]) == 2;
    }

    /// <summary>
    /// The files are extracted into a work folder and handed to Import. The work folder is deleted
    /// only after Import returns or throws.
    /// </summary>
    public static string RestoreZip(string file)
    {
        var work = Work("selected-zip");
        try
        {
            var files = new List<string>();
            using (var zip = ZipFile.OpenRead(file))
            {
                var info = ReadInfo(zip);
                if (Convert.ToInt32(info["version"]) != 2) throw new Exception("不是選擇性備份。");
                var parts = (BackupParts)Convert.ToInt32(info["parts"]); Require(parts);
                var expected = Names(parts);
                // The databases value comes back from the JSON deserializer as an enumerable, so
                // each item is converted with AppData.S.
                var actualList = ((System.Collections.IEnumerable)info["databases"]).Cast<object>().Select(AppData.S).ToArray();
                // The zip must contain exactly the expected databases plus backup_info.json, and
                // its list must match Names(parts) in order.
                if (!actualList.SequenceEqual(expected) || zip.Entries.Count != expected.Length + 1) throw new Exception("備份資料清單不一致。");
                foreach (var name in expected)
                {
                    var entries = zip.Entries.Where(e => e.FullName == name).ToArray();
                    // Each database must occur once and be at most 4 GiB uncompressed.
                    if (entries.Length != 1 || entries[0].Length > 4294967296L) throw new Exception("備份檔案缺失、重複或過大。");
                    var output = Path.Combine(work, name); entries[0].ExtractToFile(output);
                    var input = Inspect(output);
                    var expectedPart = name == "journal_article.db" ? BackupParts.Journal : parts & (BackupParts.Favorites | BackupParts.Notes);
                    // Each extracted file's own marker must agree with the zip's parts. For
                    // example, parts Notes|Journal requires personal.db to be marked exactly
                    // Notes.
                    if (input.Parts != expectedPart || input.Name != name) throw new Exception("備份內容與資料選擇不一致。");
                    files.Add(output);
                }
            }
            return Import(files.ToArray());
        }
        finally { RemoveWork(work); }
    }
}

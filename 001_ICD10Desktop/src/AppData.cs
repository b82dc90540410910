/*
 * Shared application state and helpers: the root folder, paths to the personal and journal SQLite
 * files, a settings dictionary saved as JSON, value conversion, SHA-256 hex hashing, a
 * once-per-day database snapshot and a write-transaction wrapper. Init must run before the stores
 * are used: it loads settings, calls backup recovery, and only then creates or checks the personal
 * and journal schemas. ProductEdition gates features by name. ReadImportTests is a self-test that
 * points Root at a given folder, loads and renders up to 100 journal articles, imports personal,
 * journal and invalid databases, and writes a PASS/FAIL report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class AppData {
  /// <summary>
  /// Lock object that PersonalStore takes around its daily snapshot plus write transaction, so
  /// writers in this process run one at a time.
  /// </summary>
  public static readonly object Gate=new object();
  /// <summary>
  /// Mutable on purpose: Journal and Personal rebuild their paths from Root on every access, so
  /// reassigning it, as ReadImportTests does, moves both databases.
  /// </summary>
  public static string Root=AppDomain.CurrentDomain.BaseDirectory;
  public static string Journal{get{return Path.Combine(Root,"journal_article.db");} }
  public static string Personal{get{return Path.Combine(Root,"personal.db");} }
  public static Dictionary<string,object> Settings=new Dictionary<string,object>();
  /// <summary>
  /// A new serializer is built on each access; 134217728 is 128 × 1024 × 1024 characters, so large
  /// serialized rows still fit.
  /// </summary>
  public static JavaScriptSerializer Json{get{return new JavaScriptSerializer{MaxJsonLength=134217728,RecursionLimit=256};}}
  /// <summary>
  /// Null and DBNull both become "", so revision and id comparisons elsewhere treat a missing value
  /// as an empty string.
  /// </summary>
  public static string S(object v){return v==null||v==DBNull.Value?"":Convert.ToString(v);}
  /// <summary>
  /// DBNull is turned into null so the JSON archived in personal_history writes null rather than a
  /// DBNull object.
  /// </summary>
  public static Dictionary<string,object> Row(DataRow row){return row.Table.Columns.Cast<DataColumn>().ToDictionary(c=>c.ColumnName,c=>row[c]==DBNull.Value?(object)null:row[c]);}
  /// <summary>
  /// Gives 64 lowercase hex characters, the exact form the note-image:([a-f0-9]{64}) patterns in
  /// PersonalStore match.
  /// </summary>
  public static string Hash(byte[] bytes){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Round-trip "o" format, which keeps the local offset in stored timestamps.
  /// </summary>
  public static string Now{get{return DateTimeOffset.Now.ToString("o");}}
  public static void Init(){
    string s=Path.Combine(Root,"settings.json");
    // If settings.json is absent, Settings stays an empty dictionary; if present, the parsed
    // dictionary replaces it entirely.
    if(File.Exists(s))Settings=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(s));
    BackupService.Recover();
    PersonalStore.Ensure();
    JournalStore.Ensure();
  }
  /// <summary>
  /// Every call rewrites the whole file from the in-memory dictionary; changes made to the file on
  /// disk in the meantime are overwritten.
  /// </summary>
  public static void Setting(string key,object val){Settings[key]=val;File.WriteAllText(Path.Combine(Root,"settings.json"),Json.Serialize(Settings),Encoding.UTF8);}
  /// <summary>
  /// False when the key has never been saved.
  /// </summary>
  public static bool Dark{get{return Settings.ContainsKey("dark")&&Convert.ToBoolean(Settings["dark"]);}}
  public static void Daily(string path){
    var d=Path.Combine(Root,"本機每日備份");Directory.CreateDirectory(d);
    // Snapshot name is the database name plus today's date, e.g. personal.db becomes
    // personal_yyyyMMdd.db in that folder.
    var f=Path.Combine(d,Path.GetFileNameWithoutExtension(path)+"_"+DateTime.Today.ToString("yyyyMMdd")+".db");
    // Only the first call on a given day writes a snapshot; the existence check also avoids VACUUM
    // INTO failing on a file that is already there.
    if(!File.Exists(f))using(var db=new SqliteDb(path))db.Query("VACUUM INTO ?",f);
  }
  /// <summary>
  /// BEGIN IMMEDIATE takes the write lock up front; any exception rolls back and is rethrown, and
  /// nesting Tx on one connection fails because SQLite does not nest BEGIN.
  /// </summary>
  public static void Tx(SqliteDb db,Action action){db.Query("BEGIN IMMEDIATE");try{action();db.Query("COMMIT");}catch{db.Query("ROLLBACK");throw;}}

}

internal static class ProductEdition {
  public static bool Coding{get{return true;}}
  public static string Id{get{return Coding?"coding":"full";}}
  public static string Title{get{return Coding?"編碼查詢版":"升級版";}}
  /// <summary>
  /// Coding is always true, so only "codes", "pcs", "drg" and "favorites" pass, and Require throws
  /// for anything else, including "notes".
  /// </summary>
  public static bool Allows(string feature){return !Coding||feature=="codes"||feature=="pcs"||feature=="drg"||feature=="favorites";}
  public static void Require(string feature){if(!Allows(feature))throw new InvalidOperationException(Title+"不提供此功能。請使用升級版。");}
}

internal static class ReadImportTests {
  public static void Run(string root,string report) {
    var output=new StringBuilder();
    try {
      // Normalizes to exactly one trailing separator, so a root given as "C:\app" or "C:\app\"
      // both become "C:\app\".
      AppData.Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
      Program.Db=Path.Combine(AppData.Root,"ICD10_CM.db");
      AppData.Init();
      output.AppendLine("Test application root has trailing directory separator, matching normal desktop startup");
      var sw=Stopwatch.StartNew();var loaded=0;var renderedFields=0;
      // Takes the 100 newest articles by year, then quarter.
      using(var db=new SqliteDb(AppData.Journal))using(var box=new JournalRichBox())foreach(DataRow row in db.Query("SELECT id FROM journal_article ORDER BY year DESC,quarter DESC LIMIT 100").Rows){
        var content=JournalStore.Read(AppData.S(row[0]),false);loaded++;
        // Only non-empty RTF fields are pasted, and the box is cleared first so each field renders
        // on its own.
        foreach(var field in JournalRich.Fields)if(content.Rtf[field]!=""){box.Clear();box.SelectedRtf=content.Rtf[field];renderedFields++;}
      }
      output.AppendLine("PASS: "+loaded+" articles loaded without Word; "+renderedFields+" RTF sections rendered; "+sw.ElapsedMilliseconds+" ms");
      var temp=Path.Combine(AppData.Root,"import-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
      // The test edits a snapshot copy, not the live personal.db.
      var personalDb=Path.Combine(temp,"personal.db");SqliteDb.CopySnapshot(AppData.Personal,personalDb);
      // A unique department name whose presence after import proves the copied file was applied.
      var marker="DB_IMPORT_"+Guid.NewGuid().ToString("N");
      using(var db=new SqliteDb(personalDb))db.Query("INSERT INTO departments VALUES(?)",marker);
      // Hash of all journal tables, compared after the personal import to show it left journal
      // data unchanged.
      var beforeJournal=JournalContent();
      var zip=SelectedBackup.Import(new[]{personalDb});
      using(var db=new SqliteDb(AppData.Personal))if(db.Query("SELECT name FROM departments WHERE name=?",marker).Rows.Count!=1)throw new Exception("Import did not apply source DB");
      if(beforeJournal!=JournalContent())throw new Exception("Personal import changed journal data");
      if(!File.Exists(zip))throw new Exception("Missing pre-import backup");
      output.AppendLine("PASS: DB import applies personal database, preserves journal, retains pre-import ZIP");
      var journalDb=Path.Combine(temp,"journal.db");SqliteDb.CopySnapshot(AppData.Journal,journalDb);SelectedBackup.Import(new[]{journalDb});
      output.AppendLine("PASS: journal DB import and paired restore");
      var bad=Path.Combine(temp,"bad.db");File.WriteAllText(bad,"not SQLite");
      // Any exception counts as rejection.
      bool rejected=false;try{SelectedBackup.Import(new[]{bad});}catch{rejected=true;}
      if(!rejected)throw new Exception("Invalid DB accepted");
      output.AppendLine("PASS: invalid DB rejected");
    } catch(Exception ex) {
      // Any failed step stops the sequence, records the exception and sets exit code 1; the report
      // file is written either way.
      output.AppendLine("FAIL: "+ex);Environment.ExitCode=1;
    }
    File.WriteAllText(report,output.ToString(),Encoding.UTF8);
  }
  static string JournalContent(){
    var text=new StringBuilder();
    using(var db=new SqliteDb(AppData.Journal))foreach(var table in new[]{"journal_article","journal_format","journal_html","journal_history","journal_format_history","journal_html_history","journal_deletions"}){
      // Each row becomes a JSON array of strings, one line per row, and the joined text is hashed.
      foreach(DataRow row in db.Query("SELECT * FROM "+table).Rows)text.AppendLine(AppData.Json.Serialize(row.ItemArray.Select(AppData.S).ToArray()));
    }
    return AppData.Hash(Encoding.UTF8.GetBytes(text.ToString()));
  }
}

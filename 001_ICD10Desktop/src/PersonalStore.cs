/*
 * Keeps the per-user personal.db: departments, favorite ICD codes with memos, HTML notes, PNG
 * images keyed by their SHA-256 hash, and a personal_history archive. Each write runs the same
 * way: lock AppData.Gate, take the daily snapshot, open an IMMEDIATE transaction, archive the old
 * row through Archive when editing, then change data. Archive compares revisions, so an edit based
 * on a stale row is refused and the whole transaction rolls back. Note HTML keeps images as
 * note-image:<hash> references; PersistImages and DisplayImages convert between those and inline
 * base64 PNG data URIs, and SaveNote stores the bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class PersonalStore {
  /// <summary>
  /// A snapshot is taken only when the file already exists; tables are created if missing, and
  /// Validate runs inside the same transaction, so a failed check also rolls back any tables just
  /// created.
  /// </summary>
  public static void Ensure() {
    bool existing=File.Exists(AppData.Personal);
    if(existing)AppData.Daily(AppData.Personal);
    using(var db=new SqliteDb(AppData.Personal))AppData.Tx(db,()=>{
      db.Query("CREATE TABLE IF NOT EXISTS departments(name TEXT PRIMARY KEY)");
      db.Query("CREATE TABLE IF NOT EXISTS favorites(id INTEGER PRIMARY KEY AUTOINCREMENT,department TEXT NOT NULL,code TEXT NOT NULL,memo TEXT NOT NULL DEFAULT '',revision INTEGER NOT NULL DEFAULT 1,UNIQUE(department,code))");
      db.Query("CREATE TABLE IF NOT EXISTS notes(id INTEGER PRIMARY KEY AUTOINCREMENT,department TEXT NOT NULL,title TEXT NOT NULL,html TEXT NOT NULL,body TEXT NOT NULL,revision INTEGER NOT NULL DEFAULT 1,updated_at TEXT NOT NULL)");
      db.Query("CREATE TABLE IF NOT EXISTS images(id TEXT PRIMARY KEY,png BLOB NOT NULL)");
      db.Query("CREATE TABLE IF NOT EXISTS personal_history(kind TEXT,id INTEGER,revision INTEGER,record TEXT,action TEXT,archived_at TEXT)");
      PcsFavoritesStore.Create(db);
      Validate(db);
    });
  }
  /// <summary>
  /// Only checks that the expected columns exist; extra columns are allowed, and the first table
  /// missing one causes an exception naming that table.
  /// </summary>
  public static void Validate(SqliteDb db){
    PcsFavoritesStore.Validate(db);
    var expected=new Dictionary<string,string[]>{{"departments",new[]{"name"}},{"favorites",new[]{"id","department","code","memo","revision"}},{"notes",new[]{"id","department","title","html","body","revision","updated_at"}},{"images",new[]{"id","png"}},{"personal_history",new[]{"kind","id","revision","record","action","archived_at"}}};
    foreach(var table in expected){
      var cols=new HashSet<string>(db.Query("PRAGMA table_info("+table.Key+")").Rows.Cast<DataRow>().Select(r=>AppData.S(r["name"])));
      if(table.Value.Any(c=>!cols.Contains(c)))throw new Exception("personal.db 結構不相容："+table.Key+"；原檔已保留，請先提供既有結構以遷移。");
    }
  }
  /// <summary>
  /// The table name is put into the SQL only after the notes/favorites check. Empty department
  /// means no department filter. Each whitespace-separated term must appear in the joined text,
  /// ignoring case, and all terms must match: " J45  asthma " gives two ANDed instr conditions.
  /// </summary>
  public static DataTable List(string kind,string department,string q){
    ProductEdition.Require(kind);
    if(kind!="notes"&&kind!="favorites")throw new ArgumentException();
    using(var db=new SqliteDb(AppData.Personal)){
      string search=kind=="notes"?"title||' '||body":"code||' '||memo";
      var where=new List<string>();var values=new List<object>();
      if(department!=""){where.Add("department=?");values.Add(department);}
      foreach(var term in Regex.Split(q.Trim(),@"\s+").Where(x=>x.Length>0)){where.Add("instr(lower("+search+"),lower(?))>0");values.Add(term);}
      return db.Query("SELECT * FROM "+kind+(where.Count>0?" WHERE "+string.Join(" AND ",where):"")+" ORDER BY department,id DESC",values.ToArray());
    }
  }
  public static string[] Departments(){
    // UNION removes duplicates across the three or four sources; pcs_favorite_sets is added only
    // when PcsFavoritesStore.Exists reports it in the main schema.
    using(var db=new SqliteDb(AppData.Personal))return db.Query("SELECT name FROM departments UNION SELECT department FROM notes UNION SELECT department FROM favorites"+(PcsFavoritesStore.Exists(db,"main")?" UNION SELECT department FROM pcs_favorite_sets":"")+" ORDER BY 1").Rows.Cast<DataRow>().Select(r=>AppData.S(r[0])).ToArray();
  }
  public static DataRow Read(string kind,long id){
    ProductEdition.Require(kind);
    if(kind!="notes"&&kind!="favorites")throw new ArgumentException();
    // Throws when the row is gone, e.g. deleted from another window.
    using(var db=new SqliteDb(AppData.Personal)){var t=db.Query("SELECT * FROM "+kind+" WHERE id=?",id);if(t.Rows.Count!=1)throw new Exception("資料已刪除，請重新查詢。");return t.Rows[0];}
  }
  /// <summary>
  /// Optimistic concurrency: the caller's row must still exist with the same revision, otherwise it
  /// throws and Tx rolls back. The current row is stored as JSON with the action and time.
  /// </summary>
  static void Archive(SqliteDb db,string kind,DataRow original,string action){
    var current=db.Query("SELECT * FROM "+kind+" WHERE id=?",original["id"]);
    if(current.Rows.Count!=1||AppData.S(current.Rows[0]["revision"])!=AppData.S(original["revision"]))throw new Exception("資料已被其他視窗修改，請重新載入。");
    db.Query("INSERT INTO personal_history VALUES(?,?,?,?,?,?)",kind,original["id"],original["revision"],AppData.Json.Serialize(AppData.Row(current.Rows[0])),action,AppData.Now);
  }
  public static long SaveNote(DataRow original,string department,string title,string html,string body,Dictionary<string,byte[]> images){
    ProductEdition.Require("notes");
    if(string.IsNullOrWhiteSpace(title)||string.IsNullOrWhiteSpace(department))throw new Exception("請輸入科別與標題。");
    long id=0;
    // The lambda sets id, which is returned after the transaction commits.
    lock(AppData.Gate){
      AppData.Daily(AppData.Personal);
      using(var db=new SqliteDb(AppData.Personal))AppData.Tx(db,()=>{
        if(original!=null)Archive(db,"notes",original,"update");
        db.Query("INSERT OR IGNORE INTO departments VALUES(?)",department.Trim());
        foreach(var image in images){
          // Reuse an existing content hash rather than overwriting arbitrary historical bytes.
          if(AppData.Hash(image.Value)!=image.Key)throw new Exception("圖片雜湊不一致。");
          db.Query("INSERT OR IGNORE INTO images VALUES(?,?)",image.Key,image.Value);
        }
        // Every image referenced in the HTML must now be in the images table, either stored
        // earlier or inserted just above; otherwise the whole save rolls back.
        foreach(Match match in Regex.Matches(html,"note-image:([a-f0-9]{64})"))if(db.Query("SELECT id FROM images WHERE id=?",match.Groups[1].Value).Rows.Count!=1)throw new Exception("缺少筆記圖片："+match.Groups[1].Value);
        // New notes start at revision 1 from the column default; last_insert_rowid is read on the
        // same connection, inside the transaction.
        if(original==null){db.Query("INSERT INTO notes(department,title,html,body,updated_at) VALUES(?,?,?,?,?)",department.Trim(),title.Trim(),html,body,AppData.Now);id=Convert.ToInt64(db.Query("SELECT last_insert_rowid()").Rows[0][0]);}
        else{id=Convert.ToInt64(original["id"]);db.Query("UPDATE notes SET department=?,title=?,html=?,body=?,revision=revision+1,updated_at=? WHERE id=?",department.Trim(),title.Trim(),html,body,AppData.Now,id);}
      });
    }
    return id;
  }
  /// <summary>
  /// Trims, drops dots, uppercases, then puts a dot after the third character: " j45.909 " becomes
  /// "J45.909", and "j45" stays "J45".
  /// </summary>
  public static string NormalizeCode(string raw){string t=raw.Trim().Replace(".","").ToUpperInvariant();return t.Length<=3?t:t.Insert(3,".");}
  /// <summary>
  /// Looks the code up in ICD10_desc through Program.Query and requires exactly one row.
  /// </summary>
  public static DataRow MatchCode(string raw){var t=NormalizeCode(raw);var r=Program.Query("SELECT * FROM ICD10_desc WHERE code=?",t);if(r.Rows.Count!=1)throw new Exception("不存在的 ICD 代碼："+t);return r.Rows[0];}
  public static long SaveFavorite(DataRow original,string department,string raw,string memo){
    var row=MatchCode(raw);
    // A null or false Flag is refused.
    if(row["Flag"]==DBNull.Value||!Convert.ToBoolean(row["Flag"]))throw new Exception("請先選擇完整子碼。");
    if(string.IsNullOrWhiteSpace(department))throw new Exception("請輸入科別。");
    long id=0;
    lock(AppData.Gate){
      AppData.Daily(AppData.Personal);
      using(var db=new SqliteDb(AppData.Personal))AppData.Tx(db,()=>{
        if(original!=null)Archive(db,"favorites",original,"update");
        var exists=db.Query("SELECT id FROM favorites WHERE department=? AND code=?",department.Trim(),row["code"]);
        // Another row with the same department and code is refused; an edit that keeps its own
        // department and code matches its own id and passes. This gives a clear message before the
        // UNIQUE constraint would fail.
        if(exists.Rows.Count>0&&(original==null||AppData.S(exists.Rows[0][0])!=AppData.S(original["id"])))throw new Exception("同科別已有此代碼。");
        db.Query("INSERT OR IGNORE INTO departments VALUES(?)",department.Trim());
        if(original==null){db.Query("INSERT INTO favorites(department,code,memo) VALUES(?,?,?)",department.Trim(),row["code"],memo);id=Convert.ToInt64(db.Query("SELECT last_insert_rowid()").Rows[0][0]);}
        else{id=Convert.ToInt64(original["id"]);db.Query("UPDATE favorites SET department=?,code=?,memo=?,revision=revision+1 WHERE id=?",department.Trim(),row["code"],memo,id);}
      });
    }
    return id;
  }
  public static void Delete(string kind,DataRow original){
    ProductEdition.Require(kind);
    // kind is used as the table name; the row is archived with action "delete" before it is
    // removed.
    lock(AppData.Gate){AppData.Daily(AppData.Personal);using(var db=new SqliteDb(AppData.Personal))AppData.Tx(db,()=>{Archive(db,kind,original,"delete");db.Query("DELETE FROM "+kind+" WHERE id=?",original["id"]);});}
  }
  /// <summary>
  /// Returns null when no image has that id.
  /// </summary>
  public static byte[] Image(string id){using(var db=new SqliteDb(AppData.Personal)){var t=db.Query("SELECT png FROM images WHERE id=?",id);return t.Rows.Count==1?(byte[])t.Rows[0][0]:null;}}
  public static byte[] Png(Image image){using(var m=new MemoryStream()){image.Save(m,ImageFormat.Png);return m.ToArray();}}
  public static string DisplayImages(string html,Dictionary<string,byte[]> pending){
    // Bytes in pending, not yet saved, are used before the database; a reference found in neither
    // throws.
    return Regex.Replace(html,"note-image:([a-f0-9]{64})",m=>{var id=m.Groups[1].Value;byte[] b;if(!pending.TryGetValue(id,out b))b=Image(id);if(b==null)throw new Exception("筆記缺少圖片："+id);return "data:image/png;base64,"+Convert.ToBase64String(b);});
  }
  public static string PersistImages(string html,Dictionary<string,byte[]> pending){
    // Each base64 PNG data URI is decoded, hashed and replaced by its reference, with the bytes
    // added to pending; identical images share one id. Line breaks inside the base64 are matched,
    // and FromBase64String ignores them.
    return Regex.Replace(html,"data:image/png;base64,([A-Za-z0-9+/=\\r\\n]+)",m=>{var bytes=Convert.FromBase64String(m.Groups[1].Value);var id=AppData.Hash(bytes);pending[id]=bytes;return "note-image:"+id;});
  }
}

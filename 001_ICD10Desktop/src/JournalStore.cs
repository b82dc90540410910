/*
 * Stores journal articles in SQLite. Each rich field keeps its plain text, an optional RTF source
 * and a cached HTML rendering keyed by a hash of the plain text and RTF. Ensure creates the extra
 * tables and the id counter that the other methods query. Save, SaveRtf and Delete take
 * AppData.Gate, call AppData.Daily and run inside AppData.Tx; updates and deletes first call
 * Archive, which rejects stale edits and copies the current rows into history. Read rebuilds HTML
 * whenever the stored hash no longer matches, and every write ends by rebuilding the article's
 * journal_search row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;

internal static class JournalStore {
  /// <summary>
  /// The hashed text is a two-element bracketed list with a ", " separator, e.g. plain "a\nb" with
  /// no RTF gives ["a\nb", null] with the newline written as backslash-n. Read and Save must build
  /// it identically for cached HTML to be reused.
  /// </summary>
  public static string SourceHash(object plain, object rtf) { return AppData.Hash(Encoding.UTF8.GetBytes("[" + PythonString(plain) + ", " + PythonString(rtf) + "]")); }
  /// <summary>
  /// Quotes the value with backslash escapes for quote, backslash and control characters below 32;
  /// other characters, including non-ASCII, are kept as they are. Null and DBNull become the bare
  /// word null, so a missing RTF row hashes differently from an empty RTF string.
  /// </summary>
  private static string PythonString(object value) {
    if (value == null || value == DBNull.Value) return "null";
    StringBuilder sb = new StringBuilder("\""); string text = AppData.S(value);
    for (int i = 0; i < text.Length; i++) { char c = text[i];
      switch (c) {
        case '"': sb.Append("\\\""); break; case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break; case '\b': sb.Append("\\b"); break; case '\f': sb.Append("\\f"); break;
        default: if (c == '\\') sb.Append("\\\\"); else if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); break;
      }
    }
    return sb.Append('"').ToString();
  }
  public static void Ensure() {
    JournalSql.Ensure(AppData.Journal);
    lock (AppData.Gate) {
      AppData.Daily(AppData.Journal);
      using (SqliteDb db = new SqliteDb(AppData.Journal)) {
        AppData.Tx(db, delegate {
          JournalRich.Schema(db);
          db.Query("CREATE TABLE IF NOT EXISTS journal_html(id INTEGER,field TEXT,html TEXT,source_hash TEXT,PRIMARY KEY(id,field))");
          string[] htmlColumns = db.Query("PRAGMA table_info(journal_html)").Rows.Cast<DataRow>().Select(r => AppData.S(r["name"])).ToArray();
          // Adds source_hash to journal_html tables that exist without it, because CREATE TABLE IF
          // NOT EXISTS leaves an existing table unchanged.
          if (!htmlColumns.Contains("source_hash")) db.Query("ALTER TABLE journal_html ADD COLUMN source_hash TEXT");
          db.Query("CREATE TABLE IF NOT EXISTS journal_html_history(id INTEGER,revision INTEGER,field TEXT,html TEXT,source_hash TEXT)");
          db.Query("CREATE TABLE IF NOT EXISTS journal_deletions(id INTEGER PRIMARY KEY,revision INTEGER,title TEXT,deleted_at TEXT)");
          db.Query("CREATE TABLE IF NOT EXISTS journal_identity(singleton INTEGER PRIMARY KEY,next_id INTEGER NOT NULL)");
          // The seed is one past the highest id in live, archived and deleted articles, so ids of
          // deleted articles are not handed out again.
          long seed = Convert.ToInt64(db.Query("SELECT coalesce(max(id),0)+1 FROM (SELECT id FROM journal_article UNION ALL SELECT id FROM journal_history UNION ALL SELECT id FROM journal_deletions)").Rows[0][0]);
          db.Query("INSERT OR IGNORE INTO journal_identity VALUES(1,?)", seed);
          // Only raises the counter: with a max id of 41 the seed is 42, so a stored next_id of 40
          // becomes 42 and one of 50 stays 50.
          db.Query("UPDATE journal_identity SET next_id=max(next_id,?) WHERE singleton=1", seed);
        });
      }
    }
  }
  /// <summary>
  /// Builds HTML for each rich field: cached HTML if its hash still matches, else HTML converted
  /// from RTF, else the escaped plain text. Nothing is written back to the cache here.
  /// </summary>
  public static ArticleContent Read(string id, bool convertRtf = true) {
    ArticleContent item = new ArticleContent();
    using (SqliteDb db = new SqliteDb(AppData.Journal)) {
      // The explicit transaction gives a consistent snapshot of the article, format and cache
      // rows; any error rolls back and is rethrown.
      db.Query("BEGIN");
      try {
        DataTable rows = db.Query("SELECT * FROM journal_article WHERE id=?", id);
        if (rows.Rows.Count != 1) throw new Exception("文章已不存在，請重新查詢。");
        item.Row = rows.Rows[0];
        foreach (string field in JournalRich.Fields) {
          string plain = AppData.S(item.Row[field]);
          DataTable cached = db.Query("SELECT html,source_hash FROM journal_html WHERE id=? AND field=?", id, field), rtfRows = db.Query("SELECT rtf FROM journal_format WHERE id=? AND field=?", id, field);
          item.Rtf[field] = rtfRows.Rows.Count > 0 ? AppData.S(rtfRows.Rows[0][0]) : "";
          // The hash is recomputed from the current plain text and raw RTF value, so any change to
          // either makes the cached HTML stale.
          if (cached.Rows.Count > 0 && AppData.S(cached.Rows[0]["source_hash"]) == SourceHash(item.Row[field], rtfRows.Rows.Count > 0 ? rtfRows.Rows[0][0] : null)) { item.Html[field] = AppData.S(cached.Rows[0][0]); continue; }
          // With convertRtf false the caller is told RTF exists via NeedsRtf; a conversion error
          // here is not caught and propagates out of Read.
          if (item.Rtf[field] != "" && !convertRtf) { item.NeedsRtf = true; item.Html[field] = RtfPipe.Rtf.ToHtml(item.Rtf[field]); continue; }
          // If conversion fails the field falls back to plain text, and Warning tells the user the
          // RTF is kept and HTML editing is paused for this article.
          if (item.Rtf[field] != "") { try { item.Html[field] = RtfPipe.Rtf.ToHtml(item.Rtf[field]); } catch (Exception ex) { item.Html[field] = Plain(plain); item.Warning = "既有 RTF 無法完整轉換，已保留原始格式；本篇暫停 HTML 編輯。" + ex.Message; } } else item.Html[field] = Plain(plain);
        }
        db.Query("COMMIT");
      } catch { db.Query("ROLLBACK"); throw; }
    }
    return item;
  }
  /// <summary>
  /// Example: "a&lt;b\r\nc" becomes "&lt;div&gt;a&amp;lt;b&lt;br&gt;c&lt;/div&gt;"; CRLF is folded
  /// first so it yields one &lt;br&gt;, not two.
  /// </summary>
  public static string Plain(string text) { return "<div>" + HttpUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>") + "</div>"; }
  public static bool HasContent(string value) {
    bool media = System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "<(?:img|table)\\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    // Tags become spaces before entities are decoded and non-breaking spaces are turned into plain
    // spaces, so "<p>&nbsp;</p>" counts as empty while any img or table tag counts as content.
    string text = HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(value ?? "", "<[^>]*>", " ")).Replace('\u00A0', ' ');
    return media || !string.IsNullOrWhiteSpace(text);
  }
  public static string ReadHtml(ArticleContent item) {
    StringBuilder sb = new StringBuilder(); sb.Append("<h1>" + HttpUtility.HtmlEncode(AppData.S(item.Row["title"])) + "</h1><p>" + item.Row["year"] + " 年 · 第 " + item.Row["quarter"] + " 季 · 頁碼 " + HttpUtility.HtmlEncode(AppData.S(item.Row["page"])) + "</p>");
    // Field HTML is appended as stored; fields with no visible content are left out. The question
    // and answer fields get their own headings; any other field gets the full-article heading.
    foreach (string f in JournalRich.Fields) if (HasContent(item.Html[f])) sb.Append("<h3>" + (f == "question" ? "問題" : f == "answer" ? "回答" : "文章全文") + "</h3>" + item.Html[f]);
    return sb.ToString();
  }
  /// <summary>
  /// Must run inside the caller's transaction before any change, so that history receives the
  /// pre-edit rows.
  /// </summary>
  private static void Archive(SqliteDb db, DataRow original, string action) {
    DataTable revisionRow = db.Query("SELECT revision FROM journal_article WHERE id=?", original["id"]);
    // Optimistic concurrency check: the revision loaded by the caller must still be the stored
    // one, otherwise another window has saved first.
    if (revisionRow.Rows.Count != 1 || AppData.S(revisionRow.Rows[0][0]) != AppData.S(original["revision"])) throw new Exception("文章已被其他視窗修改，請重新載入。");
    string columns = JournalSql.ColumnList + ",revision";
    db.Query("INSERT INTO journal_history(" + columns + ",archived_at) SELECT " + columns + ",? FROM journal_article WHERE id=?", AppData.Now, original["id"]);
    db.Query("INSERT INTO journal_format_history SELECT id,?,field,rtf FROM journal_format WHERE id=?", original["revision"], original["id"]);
    db.Query("INSERT INTO journal_html_history(id,revision,field,html,source_hash) SELECT id,?,field,html,source_hash FROM journal_html WHERE id=?", original["revision"], original["id"]);
    // A delete also leaves a tombstone, which keeps its id counted when Ensure seeds
    // journal_identity.
    if (action == "delete") db.Query("INSERT INTO journal_deletions VALUES(?,?,?,?)", original["id"], original["revision"], original["title"], AppData.Now);
  }
  public static string Save(ArticleContent original, Dictionary<string, string> values, Dictionary<string, string> html, Dictionary<string, string> body) {
    ProductEdition.Require("journal");
    // Title must be non-blank and at most 255 characters; year must be 1900–2100 and quarter 1–4.
    int year, quarter; if (!values.ContainsKey("title") || string.IsNullOrWhiteSpace(values["title"]) || values["title"].Length > 255) throw new Exception("請輸入標題（最多 255 字）。"); if (!int.TryParse(values["year"], out year) || year < 1900 || year > 2100 || !int.TryParse(values["quarter"], out quarter) || quarter < 1 || quarter > 4) throw new Exception("年份／季別不正確。");
    Dictionary<string, int> limits = new Dictionary<string, int>(); limits.Add("page", 50); limits.Add("issue_id", 20); limits.Add("toc_section", 255);
    foreach (KeyValuePair<string, int> kv in limits) if (values[kv.Key].Length > kv.Value) throw new Exception(kv.Key + " 超過長度限制。");
    Dictionary<string, string> converted = new Dictionary<string, string>();
    // A field counts as changed when there is no original or its HTML differs from what Read
    // produced; only changed fields get an entry.
    foreach (string field in JournalRich.Fields) { bool unchanged = (original != null && html[field] == original.Html[field]); if (!unchanged) converted[field] = ""; }
    string id = null;
    lock (AppData.Gate) { AppData.Daily(AppData.Journal);
    using (SqliteDb db = new SqliteDb(AppData.Journal)) {
      AppData.Tx(db, delegate {
        // Updates archive and keep their id. New articles take next_id, advance the counter and
        // insert a row at revision 1 with a LOCAL_ key plus 32 hex digits.
        if (original != null) { Archive(db, original.Row, "update"); id = AppData.S(original.Row["id"]); }
        else { id = AppData.S(db.Query("SELECT next_id FROM journal_identity WHERE singleton=1").Rows[0][0]); db.Query("UPDATE journal_identity SET next_id=next_id+1 WHERE singleton=1"); db.Query("INSERT INTO journal_article(id,master_article_id,year,quarter,title,created_at,updated_at,revision,source_unit_type,content_category,dataset_version,manual_patch_applied) VALUES(?,?,?,?,?,?,?,1,'manual_article','UNCLASSIFIED','local-windows',1)", id, "LOCAL_" + Guid.NewGuid().ToString("N"), year, quarter, values["title"].Trim(), AppData.Now, AppData.Now); }
        // Revision goes up by one only for updates, so a new article stays at 1. A blank issue_id
        // defaults to year_Qquarter, e.g. 2023 and 2 give "2023_Q2".
        db.Query("UPDATE journal_article SET title=?,year=?,quarter=?,issue_id=?,page=?,toc_section=?,updated_at=?,manual_patch_applied=1,revision=revision+? WHERE id=?", values["title"].Trim(), year, quarter, string.IsNullOrWhiteSpace(values["issue_id"]) ? year + "_Q" + quarter : values["issue_id"], values["page"], values["toc_section"], AppData.Now, original == null ? 0 : 1, id);
        foreach (string field in JournalRich.Fields) {
          if (original == null || html[field] != original.Html[field]) {
            db.Query("UPDATE journal_article SET " + field + "=? WHERE id=?", body[field], id);
            // converted entries are only ever empty here, so the hash is taken with a null RTF.
            // This matches what Read computes once the journal_format row below is removed.
            db.Query("INSERT OR REPLACE INTO journal_html(id,field,html,source_hash) VALUES(?,?,?,?)", id, field, html[field], SourceHash(body[field], converted[field] == "" ? null : converted[field]));
            db.Query("DELETE FROM journal_format WHERE id=? AND field=?", id, field);
            if (converted[field] != "") db.Query("INSERT INTO journal_format VALUES(?,?,?)", id, field, converted[field]);
          }
        }
        // The search row is rebuilt from the stored row, so unchanged fields are indexed too.
        DataRow row = db.Query("SELECT * FROM journal_article WHERE id=?", id).Rows[0];
        db.Query("DELETE FROM journal_search WHERE rowid=?", id);
        db.Query("INSERT INTO journal_search(rowid,title,body) VALUES(?,?,?)", id, Norm(AppData.S(row["title"])), Norm(string.Join(" ", new[] { "title", "question", "answer", "article" }.Select(f => AppData.S(row[f])))));
      });
    } }
    return id;
  }
  /// <summary>
  /// Collapses whitespace runs, trims and lowercases, e.g. "  Foo\n Bar " becomes "foo bar".
  /// </summary>
  private static string Norm(string value) { return System.Text.RegularExpressions.Regex.Replace(value, "\\s+", " ").Trim().ToLowerInvariant(); }
  /// <summary>
  /// Archives the article with a tombstone, then removes its search, HTML-cache, format and article
  /// rows in one transaction.
  /// </summary>
  public static void Delete(ArticleContent original) {
    ProductEdition.Require("journal");
    lock (AppData.Gate) { AppData.Daily(AppData.Journal);
    using (SqliteDb db = new SqliteDb(AppData.Journal)) {
      AppData.Tx(db, delegate {
        Archive(db, original.Row, "delete");
        object id = original.Row["id"];
        db.Query("DELETE FROM journal_search WHERE rowid=?", id);
        db.Query("DELETE FROM journal_html WHERE id=?", id);
        db.Query("DELETE FROM journal_format WHERE id=?", id);
        db.Query("DELETE FROM journal_article WHERE id=?", id);
      });
    } }
  }
  /// <summary>
  /// Adds any missing field_rtf columns to the row's shared DataTable and fills them from
  /// article.Rtf; the same row is returned, not a copy.
  /// </summary>
  public static DataRow RtfRecord(ArticleContent article) {
    DataRow row = article.Row;
    foreach (string field in JournalRich.Fields) { if (!row.Table.Columns.Contains(field + "_rtf")) row.Table.Columns.Add(field + "_rtf", typeof(string)); row[field + "_rtf"] = article.Rtf[field]; }
    return row;
  }
  /// <summary>
  /// Saves RTF edits: metadata is rewritten and the revision bumped even when no rich field
  /// changed.
  /// </summary>
  public static void SaveRtf(ArticleContent article, Dictionary<string, string> values) {
    ProductEdition.Require("journal");
    JournalSql.Validate(values);
    lock (AppData.Gate) { AppData.Daily(AppData.Journal);
    using (SqliteDb db = new SqliteDb(AppData.Journal)) {
      AppData.Tx(db, delegate {
        Archive(db, article.Row, "update");
        string id = AppData.S(article.Row["id"]);
        db.Query("UPDATE journal_article SET title=?,year=?,quarter=?,issue_id=?,page=?,toc_section=?,updated_at=?,manual_patch_applied=1,revision=revision+1 WHERE id=?", values["title"].Trim(), values["year"], values["quarter"], string.IsNullOrWhiteSpace(values["issue_id"]) ? values["year"] + "_Q" + values["quarter"] : values["issue_id"], values["page"], values["toc_section"], AppData.Now, id);
        foreach (string field in JournalRich.Fields) {
          // A field is rewritten when either its plain text or its RTF differs from what was
          // loaded.
          if (values[field] != AppData.S(article.Row[field]) || values[field + "_rtf"] != article.Rtf[field]) {
            db.Query("UPDATE journal_article SET " + field + "=? WHERE id=?", values[field], id);
            // Dropping the cache row makes the next Read convert the new RTF instead of showing
            // stale HTML.
            db.Query("DELETE FROM journal_html WHERE id=? AND field=?", id, field);
            db.Query("INSERT OR REPLACE INTO journal_format(id,field,rtf) VALUES(?,?,?)", id, field, values[field + "_rtf"]);
          }
        }
        DataRow row = db.Query("SELECT * FROM journal_article WHERE id=?", id).Rows[0];
        db.Query("DELETE FROM journal_search WHERE rowid=?", id);
        db.Query("INSERT INTO journal_search(rowid,title,body) VALUES(?,?,?)", id, Norm(AppData.S(row["title"])), Norm(string.Join(" ", new[] { "title", "question", "answer", "article" }.Select(f => AppData.S(row[f])))));
      });
    } }
  }
}

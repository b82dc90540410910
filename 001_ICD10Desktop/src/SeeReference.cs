/*
 * Turns the target of a 'see' or 'see also' note into index entries. Target takes the text after
 * the keyword, Resolve splits it on commas, and Walk matches the parts against nested IndexEntry
 * names level by level after Clean normalizes both sides.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions;
internal static class SeeReference {
    public static string Target(string name) { var m = Regex.Match(name, @"\bsee(?:\s+also)?\s+(.+)$", RegexOptions.IgnoreCase); return m.Success ? m.Groups[1].Value.Trim() : null; }
    /// <summary>
    /// Example: 'Fracture (traumatic) — S72.0' loses the parenthesis, the code and everything
    /// after, leaving 'fracture'.
    /// </summary>
    static string Clean(string name) { name = Regex.Split(name, @"\bsee(?:\s+also)?\b", RegexOptions.IgnoreCase)[0]; name = Regex.Replace(name, @"\([^)]*\)", " "); name = Regex.Replace(name, @"\b[A-Z][0-9][A-Z0-9](?:\.[A-Z0-9-]+)?\b.*$", ""); name = name.Replace('—', ' ').Replace('–', ' '); name = Regex.Replace(name, @"\s*,\s*", ","); return Regex.Replace(name, @"\s+", " ").Trim('.','-',' ').ToLowerInvariant(); }
    /// <summary>
    /// A name also matches when it extends the target at a comma or space, so 'fracture, hip'
    /// matches 'fracture'.
    /// </summary>
    static bool Match(string name, string target) { string a = Clean(name), b = Clean(target); return a == b || a.StartsWith(b + ",") || a.StartsWith(b + " "); }
    public static List<IndexEntry> Resolve(IndexData data, string target) {
        // Parts starting with 'by' are dropped; no parts or more than 20 gives an empty result.
        var parts = target.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0 && !Regex.IsMatch(x, @"^by\b", RegexOptions.IgnoreCase)).ToArray(); var result = new List<IndexEntry>(); if (parts.Length == 0 || parts.Length > 20) return result;
        Walk(data.Roots, parts, 0, result, false); return result.GroupBy(n => n.Id).Select(g => g.First()).ToList();
    }
    /// <summary>
    /// bridge is true only when reached from a matched parent, allowing one step through a 'with'
    /// entry that cannot chain further.
    /// </summary>
    static void Walk(IEnumerable<IndexEntry> items, string[] parts, int offset, List<IndexEntry> result, bool bridge) {
        var list = items.ToList(); bool found = false;
        // The longest run of remaining parts is tried first, stopping at the first length that
        // yields results.
        for (int n = parts.Length - offset; n >= 1; n--) {
            string target = string.Join(",", parts.Skip(offset).Take(n).ToArray());
            var exact = list.Where(item => Match(item.Name, target)).ToList();
            var strict = exact.Where(item => Clean(item.Name) == Clean(target)).ToList(); if (strict.Count > 0) exact = strict;
            foreach (var item in exact) {
                int before = result.Count;
                if (offset + n == parts.Length) result.Add(item); else Walk(item.Children, parts, offset + n, result, true);
                if (result.Count > before) found = true;
            }
            if (found) return;
        }
        // Some modifier families are filled in under the category entry named "with".
        if (!found && bridge) foreach (var item in list.Where(n => Clean(n.Name) == "with")) Walk(item.Children, parts, offset, result, false);
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Tree node for an index row. Up and Children are set only by IndexData, after every row is
/// loaded.
/// </summary>
internal class IndexEntry
{
    public int Id, Parent, Level;
    public string Name, Code, Memo;
    public IndexEntry Up;
    public List<IndexEntry> Children = new List<IndexEntry>();

    /// <summary>Builds the full path from the root down to this entry.
    /// Cycles are detected without looping.</summary>
    public string Path
    {
        get
        {
            var names = new List<string>();
            var seen = new HashSet<int>();
            IndexEntry entry = this;
            while (entry != null && seen.Add(entry.Id))
            {
                names.Add(entry.Name);
                entry = entry.Up;
            }
            // Names are gathered from this entry upward, so reversing gives root-first order: an
            // entry "C" under "B" under "A" reads "A → B → C".
            names.Reverse();
            return string.Join(" → ", names.ToArray());
        }
    }

    public override string ToString() { return Path; }
}

internal class IndexData
{
    public List<IndexEntry> All = new List<IndexEntry>();
    public List<IndexEntry> Roots = new List<IndexEntry>();
    public Dictionary<int, IndexEntry> ById = new Dictionary<int, IndexEntry>();
    public IndexData(string table)
    {
        // Table names cannot be supplied as parameters; restrict the two fixed values.
        if (table != "ICD10_idx" && table != "ICD10_eidx") throw new ArgumentException("index table");
        // ById.Add throws on a duplicate Serial, so the table must have unique Serial values.
        foreach (DataRow r in Program.Query("SELECT * FROM [" + table + "] ORDER BY [Serial]").Rows)
        {
            var e = new IndexEntry { Id = Convert.ToInt32(r["Serial"]), Parent = Convert.ToInt32(r["ParentID"]), Level = Convert.ToInt32(r["Level"]), Name = Convert.ToString(r["Name"]), Code = Convert.ToString(r["ICDCode"]), Memo = Convert.ToString(r["memo"]) };
            All.Add(e); ById.Add(e.Id, e);
        }
        // Linking waits until every row is in ById, so a parent is found even if its Serial sorts
        // after the child's.
        foreach (var e in All)
        {
            IndexEntry p;
            // No-parent rows are Index roots even when their own level is not 0.
            // This deliberately keeps the complete level-one diagnosis/external
            // groups instead of showing only their level-zero ancestor.
            if (e.Level > 0 && e.Parent != e.Id && ById.TryGetValue(e.Parent, out p) && p.Level < e.Level)
            { e.Up = p; p.Children.Add(e); }
            else Roots.Add(e);
        }
    }

    public List<IndexEntry> Find(string text, bool roots)
    {
        return Find(text, "", roots);
    }

    public List<IndexEntry> Find(string first, string second, bool roots)
    {
        // An empty or all-space query gives no words, and All() over no words is true, so every
        // entry matches.
        var words = Regex.Split((first + " " + second).Trim(), @"\s+").Where(w => w.Length > 0).ToArray();
        return (roots ? Roots : All).Where(n =>
        {
            // Root searches match the name only. Other searches use Path, so an ancestor's name
            // also selects its descendants.
            var hay = (roots ? n.Name : n.Path) + " " + n.Code + " " + n.Memo;
            return words.All(w => hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }).ToList();
    }
}

/*
 * Flags codes listed one per line in cc_list.txt in the data folder. Contains checks a set loaded
 * on first use. The other members show a hit as a hidden badge label, an owner-drawn tree badge,
 * or a "CC" table column whose grid cells Style colors. Style reads the column that Mark adds, so
 * Mark must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// 附表7.1.4 CC 清單：程式資料夾中的 cc_list.txt，每行一個代碼。
internal static class CcMarker
{
    public static readonly Color BadgeColor = Color.FromArgb(255, 220, 75);
    /// <summary>
    /// Lazy caches the set, so AppData.Root must be set before first use, and later changes to Root
    /// or the file are never seen. Lines are trimmed, blank ones are dropped, and case is ignored.
    /// </summary>
    static readonly Lazy<HashSet<string>> codes = new Lazy<HashSet<string>>(() => new HashSet<string>(
        File.ReadAllLines(Path.Combine(AppData.Root, "cc_list.txt")).Select(line => line.Trim()).Where(line => line.Length > 0),
        StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Null or blank input is false; otherwise the trimmed input is looked up, so " e11.00 "
    /// matches a listed "E11.00".
    /// </summary>
    public static bool Contains(string code)
    {
        return !string.IsNullOrWhiteSpace(code) && codes.Value.Contains(code.Trim());
    }

    public static Label Badge()
    {
        return new Label {
            Text = "CC", AutoSize = true, Visible = false, BackColor = BadgeColor, ForeColor = Color.Black,
            Font = new Font("Microsoft JhengHei UI", 9F, FontStyle.Bold), Padding = new Padding(4, 2, 4, 2),
            Margin = new Padding(0, 8, 8, 0)
        };
    }

    public static void DrawNode(object sender, DrawTreeNodeEventArgs e)
    {
        var tree = (TreeView)sender;
        bool cc = e.Node.Name == "cc", selected = (e.State & TreeNodeStates.Selected) != 0;
        // For nodes named "cc" the last four characters of the text are cut and replaced by the
        // drawn badge; text shorter than four characters would make Substring throw.
        string text = cc ? e.Node.Text.Substring(0, e.Node.Text.Length - 4) : e.Node.Text;
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        // Only the measured text width is filled, not the whole row, so the badge can sit 5 px
        // past the end of the text.
        var area = new Rectangle(e.Bounds.X, e.Bounds.Y, TextRenderer.MeasureText(e.Graphics, text, tree.Font,
            new Size(int.MaxValue, e.Bounds.Height), flags).Width, e.Bounds.Height);
        using (var brush = new SolidBrush(selected ? SystemColors.Highlight : tree.BackColor))
            e.Graphics.FillRectangle(brush, area);
        TextRenderer.DrawText(e.Graphics, text, tree.Font, area, selected ? SystemColors.HighlightText : e.Node.ForeColor, flags);
        if (!cc) return;
        var badge = new Rectangle(area.Right + 5, e.Bounds.Y + 1, TextRenderer.MeasureText("CC", tree.Font).Width + 8, e.Bounds.Height - 2);
        using (var brush = new SolidBrush(BadgeColor))
            e.Graphics.FillRectangle(brush, badge);
        TextRenderer.DrawText(e.Graphics, "CC", tree.Font, badge, Color.Black, flags | TextFormatFlags.HorizontalCenter);
    }

    public static void Mark(DataTable table)
    {
        // Adding a second "CC" column to the same table throws.
        table.Columns.Add("CC", typeof(string));
        foreach (DataRow row in table.Rows) row["CC"] = Contains(AppData.S(row["code"])) ? "CC" : "";
    }

    public static void Style(DataGridView grid)
    {
        foreach (DataGridViewRow row in grid.Rows)
            if (AppData.S(row.Cells["CC"].Value) == "CC") row.Cells["CC"].Style.BackColor = BadgeColor;
    }
}

/*
 * PcsIndexItem holds a path, a prefix and the data rows grouped under them. PcsColoredCode is a
 * control that paints its Text one character at a time, coloring each by position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using RtfPipe;
using Task = System.Threading.Tasks.Task;

internal class PcsIndexItem
{
    public string Path, Prefix;
    public List<DataRow> Rows = new List<DataRow>();
}

internal class PcsColoredCode : Control
{
    public PcsColoredCode()
    {
        // User painting with double buffering, so the control's own OnPaint draws everything.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int x = 0;
        for (int i = 0; i < Text.Length; i++)
        {
            // For "ABC12X9", ABC is black, 1 is DodgerBlue, 2 is purple, and X9 is green.
            Color color = i < 3 ? Color.Black : (i == 3 ? Color.DodgerBlue : (i == 4 ? Color.Purple : Color.Green));
            string s = Text[i].ToString();
            TextRenderer.DrawText(e.Graphics, s, Font, new Point(x, 0), color, TextFormatFlags.NoPadding);
            // x advances by each character's measured width so the characters sit side by side
            // with no padding.
            x += TextRenderer.MeasureText(e.Graphics, s, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        }
    }
}

/*
 * Shows one ICD-10 code, checks it against the ICD10_desc table and, when the code is not flagged
 * complete, offers the flagged codes that start with it in a drop-down. SetCode resets every label
 * and button, then looks up the code's Flag. A flagged code can be copied or sent to the DRG
 * button; an incomplete one lists child codes, and picking one raises the change callback. The
 * setting flag stops SetCode's own list changes from counting as picks. Modernize moves the same
 * controls into a table layout, after which panel height, the MCC badge and the code font follow
 * the content.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// One drop-down entry; ToString is what the ComboBox shows, with CR and LF turned into spaces so a
/// multi-line description stays on one line after the code and two spaces.
/// </summary>
class CodeChoice
{
    public string Code;
    public string Description;
    public override string ToString()
    {
        return Code + "  " + Description.Replace("\r", " ").Replace("\n", " ");
    }
}

class CodeSelectionPanel : Panel
{
    /// <summary>
    /// Null when nothing is shown; SetCode sets it for any non-blank input, incomplete or unknown
    /// codes included, and a child pick replaces it.
    /// </summary>
    public string SelectedCode { get; private set; }
    private Label codeLabel;
    private Label stateLabel;
    private Label sourceLabel;
    private Label pickLabel;
    private Label ccBadge;
    private Button copyCode;
    private Button addDrg;
    private ComboBox choices;
    /// <summary>
    /// True while SetCode rebuilds the list, so the SelectedIndexChanged handler ignores the clear
    /// and the index reset.
    /// </summary>
    private bool setting;
    private Action<string> changed;
    private bool modernLayout;
    private TableLayoutPanel modernCodeLayout;
    private TableLayoutPanel codeActionRow;
    private Label mccBadge;
    /// <summary>
    /// Fitted code fonts cached by point size so FitCodeLabel reuses them; the Disposed handler
    /// added in Modernize frees them.
    /// </summary>
    private readonly Dictionary<float, Font> fittedCodeFonts = new Dictionary<float, Font>();

    public CodeSelectionPanel(Action<string> onChange)
    {
        changed = onChange;
        Dock = DockStyle.Top;
        Height = 100;
        BackColor = Color.FromArgb(234, 241, 249);
        Padding = new Padding(10);
        codeLabel = new Label { AutoSize = true, Height = 36, Margin = new Padding(0, 0, 12, 0), Font = new Font("Consolas", 20, FontStyle.Bold), Text = "—" };
        stateLabel = new Label { Dock = DockStyle.Top, Height = 25 };
        sourceLabel = new Label { Dock = DockStyle.Top, Height = 25 };
        pickLabel = new Label { Dock = DockStyle.Top, Height = 24, Text = "選擇完整代碼：", Visible = false };
        choices = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 800, Visible = false };
        // Docked-top controls added later sit higher, so top to bottom the order is action row,
        // state, source, pick label, choices, the reverse of the Add calls.
        Controls.Add(choices);
        Controls.Add(pickLabel);
        Controls.Add(sourceLabel);
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, WrapContents = false };
        copyCode = new Button { Text = "複製", Width = 75, Height = 29, Margin = new Padding(0, 2, 0, 0), Enabled = false };
        actionPanel.Controls.Add(codeLabel);
        ccBadge = CcMarker.Badge();
        actionPanel.Controls.Add(ccBadge);
        actionPanel.Controls.Add(copyCode);
        // The button gets a lambda, so each call reads SelectedCode as it is then rather than its
        // value now.
        addDrg = DrgBridge.Button("CM", () => SelectedCode);
        addDrg.Enabled = false;
        actionPanel.Controls.Add(addDrg);
        Controls.Add(stateLabel);
        Controls.Add(actionPanel);
        // Shows 已複製 as feedback; an ExternalException means the clipboard was busy, so the text is
        // reset and the user is asked to retry. Modernize adds a second handler that runs after
        // this one and checks that text.
        copyCode.Click += delegate
        {
            if (String.IsNullOrEmpty(SelectedCode)) { return; }
            try { Clipboard.SetText(SelectedCode); copyCode.Text = "已複製"; }
            catch (ExternalException) { copyCode.Text = "複製"; MessageBox.Show("剪貼簿暫時忙碌，請再按一次複製。", "複製代碼"); }
        };
        // Reached only for real picks, since SetCode holds setting; a chosen child is treated as
        // complete, so both buttons are enabled, the state turns green and the callback gets the
        // child code.
        choices.SelectedIndexChanged += delegate
        {
            if (setting) { return; }
            var selected = choices.SelectedItem as CodeChoice;
            if (selected == null) { return; }
            SelectedCode = selected.Code;
            copyCode.Enabled = true; addDrg.Enabled = true;
            copyCode.Text = "複製";
            codeLabel.Text = selected.Code;
            ccBadge.Visible = CcMarker.Contains(selected.Code);
            stateLabel.Text = "完整代碼";
            stateLabel.ForeColor = Color.FromArgb(20, 115, 65);
            changed(selected.Code);
        };
        // Puts the panel in its empty state before first use.
        SetCode(null);
    }

    /// <summary>
    /// Always starts from a full reset so no earlier code, list or badge survives; the finally
    /// block clears setting and refreshes the modern layout even on an early return.
    /// </summary>
    public void SetCode(string raw)
    {
        setting = true;
        try
        {
            choices.Items.Clear();
            choices.Visible = false;
            pickLabel.Visible = false;
            Height = 105;
            SelectedCode = null;
            copyCode.Enabled = false;
            addDrg.Enabled = false;
            copyCode.Text = "複製";
            sourceLabel.Text = "";
            codeLabel.Text = "—";
            ccBadge.Visible = false;
            stateLabel.ForeColor = Color.DimGray;
            stateLabel.Text = "尚未選取代碼";
            // The literal text NULL counts as no code, like null or whitespace.
            if (String.IsNullOrWhiteSpace(raw) || raw == "NULL") { return; }
            raw = raw.Trim();
            codeLabel.Text = raw;
            ccBadge.Visible = CcMarker.Contains(raw);
            // Copy is enabled before the lookup, so even unknown or incomplete codes can be
            // copied; only a flagged code or a picked child enables the DRG button.
            SelectedCode = raw;
            copyCode.Enabled = true;
            var row = Program.Query("SELECT [code],[Flag] FROM ICD10_desc WHERE [code]=?", raw);
            // A row whose Flag is true is complete; a missing row or a DBNull flag falls through.
            if (row.Rows.Count > 0 && row.Rows[0]["Flag"] != DBNull.Value && Convert.ToBoolean(row.Rows[0]["Flag"]))
            {
                stateLabel.Text = "完整代碼";
                addDrg.Enabled = true;
                stateLabel.ForeColor = Color.FromArgb(20, 115, 65);
                return;
            }
            // True only when the code exists with Flag false; a missing row or DBNull flag leaves
            // it false.
            bool invalidExact = row.Rows.Count > 0 && row.Rows[0]["Flag"] != DBNull.Value && !Convert.ToBoolean(row.Rows[0]["Flag"]);
            DataTable details = new DataTable();
            // Trailing dashes are dropped before matching, so "E11.-" becomes "E11.", which passes
            // the pattern and searches LIKE "E11.%". Input such as "ZZZ" fails the pattern, skips
            // the query and leaves details empty.
            string prefix = raw.TrimEnd('-');
            if (Regex.IsMatch(prefix, @"^[A-Z][0-9][A-Z0-9](?:\.[A-Z0-9]{0,4})?$"))
            details = Program.Query("SELECT [code],[engdesc] FROM ICD10_desc WHERE [Flag]=True AND [code] LIKE ? ORDER BY [code]", prefix + "%");
            // Without a false-flagged row and without children the code is shown as unconfirmed in
            // amber. A false-flagged code with no children still goes on as incomplete, with an
            // empty, disabled list.
            if (!invalidExact && details.Rows.Count == 0) { stateLabel.Text = "無法確認完整性（原資料無對應代碼）"; stateLabel.ForeColor = Color.FromArgb(160,85,15); return; }
            stateLabel.Text = "不完整代碼";
            stateLabel.ForeColor = Color.FromArgb(175, 75, 15);
            sourceLabel.Text = "索引原代碼：" + raw;
            // Grows the panel so the pick label and list fit below the state line.
            Height = 165;
            choices.Visible = true;
            pickLabel.Visible = true;
            foreach (DataRow detail in details.Rows)
                choices.Items.Add(new CodeChoice { Code = Convert.ToString(detail["code"]), Description = Convert.ToString(detail["engdesc"]) });
            choices.Enabled = choices.Items.Count > 0;
            pickLabel.Text = choices.Items.Count == 0 ? "原資料未找到可選的完整子碼" : "選擇完整代碼（" + choices.Items.Count + " 筆）：";
            // Nothing is preselected, so the user must choose; setting is still true here, so no
            // pick fires.
            choices.SelectedIndex = -1;
        }
        finally { setting = false; RefreshModernSeverity(); }
    }

    /// <summary>
    /// Returns false when there are no children; otherwise selects the first, which runs the pick
    /// handler because setting is false, and throws if that did not mark the code complete.
    /// </summary>
    public bool VerifyChildSelection()
    {
        if (choices.Items.Count == 0) { return false; }
        choices.SelectedIndex = 0;
        if (SelectedCode != ((CodeChoice)choices.Items[0]).Code || stateLabel.Text != "完整代碼") { throw new Exception("Table child code selection failed"); }
        return true;
    }

    /// <summary>
    /// Runs a fixed sequence against the database and throws on the first mismatch; it expects
    /// E11.9 to be flagged complete and E11 to have flagged children, and it leaves the panel
    /// cleared.
    /// </summary>
    public void Verify()
    {
        SetCode("E11.9");
        if (stateLabel.Text != "完整代碼" || choices.Visible) { throw new Exception("Complete code status failed"); }
        SetCode("E11");
        if (stateLabel.Text != "不完整代碼" || choices.Items.Count == 0 || choices.SelectedIndex != -1) { throw new Exception("Incomplete code choices failed"); }
        foreach (CodeChoice choice in choices.Items)
        {
            // Each listed child is re-read, and its Flag must be true and its code must start with
            // E11.
            DataTable check = Program.Query("SELECT [Flag] FROM ICD10_desc WHERE [code]=?", choice.Code);
            if (!choice.Code.StartsWith("E11") || !Convert.ToBoolean(check.Rows[0][0])) { throw new Exception("Invalid full-code option"); }
        }
        choices.SelectedIndex = 0;
        if (SelectedCode != ((CodeChoice)choices.Items[0]).Code || stateLabel.Text != "完整代碼") { throw new Exception("Full code selection failed"); }
        SetCode("ZZZ");
        // ZZZ fails the pattern, so it must end as unconfirmed with no choices, not as incomplete.
        if (choices.Items.Count != 0 || stateLabel.Text.Contains("不完整代碼")) { throw new Exception("Unknown code misclassified"); }
        SetCode(null);
        if (SelectedCode != null || choices.Items.Count != 0) { throw new Exception("Stale code selection"); }
    }

    /// <summary>
    /// Raised only by the copy handler that Modernize adds.
    /// </summary>
    public event EventHandler CopySucceeded;

    /// <summary>
    /// Detaches every control and places the existing ones in a five-row table; modernLayout is set
    /// first so the size overrides and RefreshModernSeverity take the new path.
    /// </summary>
    public void Modernize()
    {
        modernLayout = true;
        SuspendLayout();
        Controls.Clear();
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = Padding.Empty;
        BackColor = UiTheme.Surface;
        Font = UiTheme.Body();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // Every row is auto-sized, so hidden source, pick or list rows collapse to nothing.
        for (int rowIndex = 0; rowIndex < layout.RowCount; rowIndex++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        modernCodeLayout = layout;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        codeActionRow = new TableLayoutPanel
        {
            Name = "IndexCodeActions",
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        // The code column takes the width left over; the two button columns keep their own size at
        // the right.
        codeActionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        codeActionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        codeActionRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        codeLabel.Font = new Font("Consolas", 25, FontStyle.Bold);
        codeLabel.ForeColor = UiTheme.Navy;
        codeLabel.Margin = new Padding(0, 0, 8, 0);
        // The label fills its cell instead of growing, so FitCodeLabel shrinks the font when a
        // long code would push the buttons out.
        codeLabel.AutoSize = false;
        codeLabel.Dock = DockStyle.Fill;
        codeLabel.TextAlign = ContentAlignment.MiddleLeft;
        codeLabel.MinimumSize = new Size(0, 48);
        StyleAction(copyCode, false);
        StyleAction(addDrg, true);
        copyCode.Anchor = AnchorStyles.Right;
        addDrg.Anchor = AnchorStyles.Right;
        codeActionRow.Controls.Add(codeLabel, 0, 0);
        codeActionRow.Controls.Add(copyCode, 1, 0);
        codeActionRow.Controls.Add(addDrg, 2, 0);
        layout.Controls.Add(codeActionRow, 0, 0);

        var stateRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty
        };
        stateLabel.Dock = DockStyle.None;
        stateLabel.AutoSize = true;
        stateLabel.Font = new Font(Font.FontFamily, 9);
        stateLabel.Margin = new Padding(0, 3, 8, 3);
        stateLabel.Padding = new Padding(5, 3, 5, 3);
        stateLabel.BackColor = UiTheme.Background;
        ccBadge.Margin = new Padding(0, 3, 8, 3);
        // Built from the same badge factory as the CC badge, then relabelled and recoloured.
        mccBadge = CcMarker.Badge();
        mccBadge.Text = "MCC";
        mccBadge.BackColor = Color.FromArgb(251, 219, 198);
        mccBadge.Margin = new Padding(0, 3, 0, 3);
        stateRow.Controls.AddRange(new Control[] { stateLabel, ccBadge, mccBadge });
        layout.Controls.Add(stateRow, 0, 1);

        sourceLabel.AutoSize = true; sourceLabel.Dock = DockStyle.Top;
        sourceLabel.ForeColor = UiTheme.Muted;
        sourceLabel.Margin = new Padding(0, 0, 0, 6); sourceLabel.Height = 24;
        layout.Controls.Add(sourceLabel, 0, 2);
        pickLabel.AutoSize = true; pickLabel.Dock = DockStyle.Top;
        pickLabel.Margin = new Padding(0, 4, 0, 6); layout.Controls.Add(pickLabel, 0, 3);
        choices.Dock = DockStyle.Top; choices.Margin = new Padding(0, 0, 0, 10);
        choices.DropDownWidth = 800; layout.Controls.Add(choices, 0, 4);

        Controls.Add(layout);
        // The font is refitted whenever the row resizes, lays out or the code text changes.
        codeActionRow.SizeChanged += (sender, args) => FitCodeLabel();
        codeActionRow.Layout += (sender, args) => FitCodeLabel();
        codeLabel.TextChanged += (sender, args) => FitCodeLabel();
        Disposed += delegate
        {
            foreach (Font fittedFont in fittedCodeFonts.Values) { fittedFont.Dispose(); }
            fittedCodeFonts.Clear();
        };
        var toolTips = new ToolTip();
        toolTips.SetToolTip(ccBadge, "附表7.1.4 清單標記；個案是否成立 CC 仍須依排除條件判定。");
        toolTips.SetToolTip(mccBadge, "原 CM 資料標記為 MCC；僅呈現原有分類，不更改 DRG 計算。");
        // Runs after the first copy handler, so 已複製 here means the clipboard write succeeded.
        copyCode.Click += delegate { if (copyCode.Text == "已複製" && CopySucceeded != null) { CopySucceeded(this, EventArgs.Empty); } };
        // Runs after the constructor's pick handler, so the MCC lookup sees the new child code.
        choices.SelectedIndexChanged += delegate { RefreshModernSeverity(); };
        ResumeLayout(true);
        RefreshModernSeverity();
    }

    /// <summary>
    /// Falls back to the current width, at least 250, when no width is proposed; height 0 lets the
    /// table report its own height.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        if (modernLayout && modernCodeLayout != null)
            return modernCodeLayout.GetPreferredSize(new Size(proposedSize.Width > 0 ? proposedSize.Width : Math.Max(250, Width), 0));
        return base.GetPreferredSize(proposedSize);
    }

    /// <summary>
    /// Keeps Height equal to the table's preferred height; the inequality check stops the resize
    /// from setting off endless layouts.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        if (!modernLayout || modernCodeLayout == null) { return; }
        int contentHeight = modernCodeLayout.GetPreferredSize(new Size(Math.Max(250, ClientSize.Width), 0)).Height;
        if (Height != contentHeight) { Height = contentHeight; }
    }

    /// <summary>
    /// Width is the text's preferred width but at least 88; the refresh delegate re-runs on
    /// EnabledChanged so disabled buttons turn grey and enabled ones get back their primary or
    /// plain colours.
    /// </summary>
    private void StyleAction(Button button, bool primary)
    {
        button.AutoSize = false;
        button.Font = Font;
        button.MinimumSize = new Size(88, 28);
        button.Padding = new Padding(8, 0, 8, 0);
        button.Size = new Size(Math.Max(88, button.GetPreferredSize(Size.Empty).Width), 28);
        button.Margin = new Padding(0, 0, 6, 0);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? UiTheme.Teal : UiTheme.Surface;
        button.ForeColor = primary ? Color.White : UiTheme.Navy;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderColor = primary ? UiTheme.Teal : UiTheme.Line;
        Action refresh = delegate
        {
            button.BackColor = button.Enabled ? (primary ? UiTheme.Teal : UiTheme.Surface) : UiTheme.Background;
            button.ForeColor = button.Enabled ? (primary ? Color.White : UiTheme.Navy) : UiTheme.Muted;
            button.FlatAppearance.BorderColor = button.Enabled && primary ? UiTheme.Teal : UiTheme.Line;
        };
        button.EnabledChanged += (sender, args) => refresh();
        refresh();
    }

    /// <summary>
    /// Width left for the code is the row's client width minus both buttons' preferred widths and
    /// all three horizontal margins, at least 30. Sizes are tried from 25 down by one, scaled by
    /// Font.Size/10; a 9 pt form font makes 25 into 22.5 pt. The first size that fits wins; if 11
    /// still fails, 10 is used unmeasured.
    /// </summary>
    private void FitCodeLabel()
    {
        // Skips fitting while the row is under 100 pixels, as before its first real layout.
        if (codeActionRow == null || codeActionRow.Width < 100) { return; }
        int maxWidth = Math.Max(30,
            codeActionRow.ClientSize.Width - copyCode.GetPreferredSize(Size.Empty).Width
            - addDrg.GetPreferredSize(Size.Empty).Width
            - copyCode.Margin.Horizontal - addDrg.Margin.Horizontal - codeLabel.Margin.Horizontal);
        float chosenSize = 25, formScale = Font.Size / 10f;
        while (chosenSize > 10)
        {
            using (var measuredFont = new Font("Consolas", chosenSize * formScale, FontStyle.Bold))
            if (TextRenderer.MeasureText(codeLabel.Text, measuredFont).Width <= maxWidth) { break; }
            chosenSize -= 1;
        }
        // Swaps the font only when the size differs by more than 0.1 pt.
        if (Math.Abs(codeLabel.Font.Size - chosenSize * formScale) > 0.1f)
        {
            Font fittedFont;
            if (!fittedCodeFonts.TryGetValue(chosenSize * formScale, out fittedFont))
            {
                fittedFont = new Font("Consolas", chosenSize * formScale, FontStyle.Bold);
                fittedCodeFonts.Add(chosenSize * formScale, fittedFont);
            }
            codeLabel.Font = fittedFont;
        }
    }

    /// <summary>
    /// Does nothing before Modernize. After every SetCode and child pick it hides an empty source
    /// row, shows the MCC badge when the CC_MCC value trims to MCC in any case, and pins the panel
    /// height to the table's preferred height.
    /// </summary>
    private void RefreshModernSeverity()
    {
        if (!modernLayout) { return; }
        sourceLabel.Visible = !String.IsNullOrEmpty(sourceLabel.Text);
        mccBadge.Visible = false;
        if (!String.IsNullOrEmpty(SelectedCode))
        {
            DataTable row = Program.Query("SELECT CC_MCC FROM ICD10_desc WHERE code=?", SelectedCode);
            mccBadge.Visible = row.Rows.Count > 0 && Convert.ToString(row.Rows[0][0]).Trim().Equals("MCC", StringComparison.OrdinalIgnoreCase);
        }
        if (modernCodeLayout != null)
        {
            // Auto-sizing is switched off so the explicit Height below is kept.
            AutoSize = false;
            Height = modernCodeLayout.GetPreferredSize(new Size(Math.Max(250, ClientSize.Width), 0)).Height;
        }
        PerformLayout();
    }
}

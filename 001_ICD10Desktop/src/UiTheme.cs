/*
 * Builds the shared look of the desktop shell: colour constants, factory methods for labels,
 * buttons and the navy header, and ConfigureShell, which turns a MenuStrip into the navigation for
 * a tab control whose tab strip WorkspaceTabs hides. ConfigureShell tags each menu item with its
 * TabPage and recolours the items whenever the selected tab changes. WorkspaceRenderer then paints
 * an underline on items that update marked active, and it recognises a menu item as active only by
 * its SoftTeal BackColor. DrawIndexNode is an owner-draw handler for tree views that adds a CC
 * badge to nodes named "cc".
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal static class UiTheme
{
    public static readonly Color Background = Color.FromArgb(242, 245, 248);
    public static readonly Color Surface = Color.White;
    public static readonly Color Navy = Color.FromArgb(24, 49, 76);
    public static readonly Color Teal = Color.FromArgb(14, 116, 111);
    public static readonly Color Text = Color.FromArgb(37, 51, 65);
    public static readonly Color Muted = Color.FromArgb(98, 115, 131);
    public static readonly Color Line = Color.FromArgb(216, 224, 232);
    public static readonly Color SoftTeal = Color.FromArgb(228, 243, 240);

    public static Font Body()
    {
        return new Font("Microsoft JhengHei UI", 10, FontStyle.Regular);
    }

    public static Label Label(string text, bool heading = false)
    {
        var label = new Label();
        label.Text = text;
        label.AutoSize = true;
        label.ForeColor = heading ? Navy : Muted;
        // Headings are 11pt bold navy and other labels are 9pt regular muted.
        label.Font = new Font("Microsoft JhengHei UI", heading ? 11F : 9F, heading ? FontStyle.Bold : FontStyle.Regular);
        label.Margin = new Padding(0, 0, 0, 6);
        return label;
    }

    public static Button Button(string text, bool primary)
    {
        var button = new Button();
        button.Text = text;
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MinimumSize = new Size(76, 34);
        button.Padding = new Padding(12, 5, 12, 5);
        button.Margin = new Padding(0, 0, 8, 0);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Teal : Surface;
        button.ForeColor = primary ? Color.White : Navy;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Teal : Line;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(12, 96, 93) : SoftTeal;
        button.FlatAppearance.MouseDownBackColor = primary ? Navy : Color.FromArgb(210, 231, 228);
        // The colours above hold only while the button is enabled. A disabled button, primary or
        // not, gets the page background, muted text and a Line border, so a disabled primary
        // button loses its teal.
        Action refresh = delegate
        {
            bool enabled = button.Enabled;
            button.BackColor = enabled ? (primary ? Teal : Surface) : Background;
            button.ForeColor = enabled ? (primary ? Color.White : Navy) : Muted;
            button.FlatAppearance.BorderColor = enabled && primary ? Teal : Line;
        };
        // The handler reruns on every enable toggle, and the immediate call makes a button that is
        // disabled before it is shown start out grey.
        button.EnabledChanged += delegate { refresh(); };
        refresh();
        return button;
    }
    public static Control Header()
    {
        var header = new TableLayoutPanel();
        header.Dock = DockStyle.Top;
        header.AutoSize = true;
        header.ColumnCount = 2;
        header.Padding = new Padding(18, 8, 18, 8);
        header.BackColor = Navy;
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(new Label {
            Text = "ICD-10 編碼工作台", AutoSize = true, Font = new Font("Microsoft JhengHei UI", 13F, FontStyle.Bold),
            ForeColor = Color.White, Anchor = AnchorStyles.Left, Margin = Padding.Empty
        }, 0, 0);
        // When ProductEdition.Coding is true, the journal range segment is left out of the header
        // line.
        string meta = ProductEdition.Title + "   ·   CM / PCS 2023"
            + (ProductEdition.Coding ? "" : "   ·   期刊 2012–2026") + "   ·   離線";
        header.Controls.Add(new Label {
            Text = meta, AutoSize = true, ForeColor = Color.FromArgb(195, 212, 229),
            Anchor = AnchorStyles.Right, Font = new Font("Microsoft JhengHei UI", 9), Margin = new Padding(16, 0, 0, 0)
        }, 1, 0);
        return header;
    }

    public static void ConfigureShell(Form host, TabControl tabs, MenuStrip menu)
    {
        menu.BackColor = Surface;
        menu.ForeColor = Navy;
        menu.Padding = new Padding(12, 4, 12, 4);
        menu.Font = UiTheme.Body();
        menu.LayoutStyle = ToolStripLayoutStyle.Flow;
        ((FlowLayoutSettings)menu.LayoutSettings).WrapContents = true;
        menu.AutoSize = true;
        menu.Renderer = new WorkspaceRenderer();
        // The existing item titled "設定" is found before Items.Clear so it can be re-added at the
        // end of the last group. If no item has that title, nothing is re-added.
        var settingsItem = menu.Items.Cast<ToolStripItem>().FirstOrDefault(x => x.Text == "設定");
        menu.Items.Clear();
        // The first string of each array is the group caption and the rest are tab titles. The
        // first group's caption is never shown, because its pages become flat top-level buttons.
        // Each later group becomes a drop-down.
        var groups = new[] {
            new[] { "代碼查詢(&C)", "代碼與中英文", "診斷 Index", "外因 Index",
        "腫瘤表", "藥物與化學物質", "常用代碼" },
            new[] { "PCS(&P)", "PCS 查詢" },
            new[] { "DRG(&D)", "DRG 檢覈" },
            new[] { "期刊與筆記(&J)", "期刊查詢", "筆記" },
            new[] { "資料管理(&M)", "代碼資料維護" }
        };
        foreach (string title in groups[0].Skip(1))
        {
            // Titles with no matching tab are skipped silently. SingleOrDefault throws if two tab
            // pages share a title.
            var page = tabs.TabPages.Cast<TabPage>().SingleOrDefault(x => x.Text == title);
            if (page == null) continue;
            var item = new ToolStripButton(title) {
                Tag = page,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Padding = new Padding(8, 6, 8, 6),
                AutoToolTip = false
            };
            // Each delegate captures its own page, because the variable is declared inside the
            // loop.
            item.Click += delegate { tabs.SelectedTab = page; };
            menu.Items.Add(item);
        }
        foreach (string[] group in groups.Skip(1))
        {
            var item = new ToolStripMenuItem(group[0]) { Padding = new Padding(12, 6, 12, 6) };
            foreach (string title in group.Skip(1))
            {
                var page = tabs.TabPages.Cast<TabPage>().SingleOrDefault(x => x.Text == title);
                if (page == null) continue;
                var child = new ToolStripMenuItem(title) { Tag = page };
                child.Click += delegate { tabs.SelectedTab = page; };
                item.DropDownItems.Add(child);
            }
            // The settings item goes only under the last group, after a separator.
            if (group == groups[groups.Length - 1] && settingsItem != null)
            {
                item.DropDownItems.Add(new ToolStripSeparator());
                item.DropDownItems.Add(settingsItem);
            }
            // A group whose tabs were all missing, and which received no settings item, is left
            // off the menu.
            if (item.DropDownItems.Count > 0) menu.Items.Add(item);
        }
        // For a drop-down group, active is set when any child's tab is the selected one. The group
        // then gets the SoftTeal background that OnRenderMenuItemBackground checks for. Buttons
        // are matched directly through their Tag.
        Action update = delegate
        {
            foreach (ToolStripItem item in menu.Items)
            {
                bool active = item.Tag is TabPage && item.Tag == tabs.SelectedTab;
                ToolStripButton button = item as ToolStripButton;
                if (button != null) button.Checked = active;
                ToolStripMenuItem group = item as ToolStripMenuItem;
                if (group != null) foreach (ToolStripItem child in group.DropDownItems)
                {
                    ToolStripMenuItem menuChild = child as ToolStripMenuItem;
                    if (menuChild != null && menuChild.Tag is TabPage)
                    {
                        menuChild.Checked = menuChild.Tag == tabs.SelectedTab;
                        active |= menuChild.Checked;
                    }
                }
                item.BackColor = active ? SoftTeal : Surface;
                item.ForeColor = active ? Teal : Navy;
            }
        };
        tabs.SelectedIndexChanged += delegate { update(); };
        // The pass is repeated on Shown, so the highlight reflects whichever tab is selected once
        // the form first appears.
        host.Shown += delegate { update(); };
        update();
        // Assigning MainMenuStrip gives this menu the form's Alt-key and mnemonic handling.
        host.MainMenuStrip = menu;
    }
    private class WorkspaceRenderer : ToolStripProfessionalRenderer
    {
        public WorkspaceRenderer()
            : base(new WorkspaceColors())
        {
        }
        /// <summary>
        /// A checked top-level button gets a full SoftTeal fill plus a 3-pixel Teal bar along its
        /// bottom edge. All other buttons use the default professional rendering.
        /// </summary>
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            var button = e.Item as ToolStripButton;
            if (button != null && button.Checked)
            {
                using (var brush = new SolidBrush(UiTheme.SoftTeal))
                    e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
                using (var brush = new SolidBrush(UiTheme.Teal))
                    e.Graphics.FillRectangle(brush, new Rectangle(0, e.Item.Height - 3, e.Item.Width, 3));
            }
            else
            {
                base.OnRenderButtonBackground(e);
            }
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Only top-level items are drawn this way, because dropdown children are owned by a
            // ToolStripDropDown rather than the MenuStrip. This branch depends on update having
            // set BackColor to exactly SoftTeal.
            if (e.Item.Owner is MenuStrip && e.Item.BackColor == UiTheme.SoftTeal)
            {
                using (var brush = new SolidBrush(UiTheme.SoftTeal))
                    e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
                using (var brush = new SolidBrush(UiTheme.Teal))
                    e.Graphics.FillRectangle(brush, new Rectangle(0, e.Item.Height - 3, e.Item.Width, 3));
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }
    }
    private class WorkspaceColors : ProfessionalColorTable
    {
        /// <summary>
        /// The hover fill and borders of the stock professional colour table are replaced with the
        /// theme's SoftTeal and Line.
        /// </summary>
        public override Color MenuItemSelected { get { return UiTheme.SoftTeal; } }
        public override Color MenuItemBorder { get { return UiTheme.Line; } }
        public override Color MenuBorder { get { return UiTheme.Line; } }
    }

    /// <summary>
    /// Intended for TreeView.DrawNode in owner-draw mode. It paints the background, text, an
    /// optional CC badge and the focus rectangle itself.
    /// </summary>
    public static void DrawIndexNode(object sender, DrawTreeNodeEventArgs e)
    {
        var tree = (TreeView)sender;
        bool selected = (e.State & TreeNodeStates.Selected) != 0;
        Color background = selected ? SoftTeal : Surface;
        // The fill starts 3 pixels left of the node bounds, clamped at 0, and runs to the tree's
        // client width, so the highlight spans the whole row. For example, bounds at X = 40 give a
        // row from 37 to the right edge. Width is at least 1.
        int left = Math.Max(0, e.Bounds.X - 3);
        var row = new Rectangle(left, e.Bounds.Y, Math.Max(1, tree.ClientSize.Width - left), e.Bounds.Height);
        using (var brush = new SolidBrush(background))
            e.Graphics.FillRectangle(brush, row);
        if (selected)
        {
            using (var brush = new SolidBrush(Teal))
                e.Graphics.FillRectangle(brush, new Rectangle(left, e.Bounds.Y, 3, e.Bounds.Height));
        }
        bool isCc = e.Node.Name == "cc";
        // For a node named "cc", the last four characters of its text are dropped and a drawn
        // badge replaces them. For example, text of length 10 shows its first 6 characters. Such
        // nodes must have at least four characters, or Substring throws.
        string text = isCc ? e.Node.Text.Substring(0, e.Node.Text.Length - 4) : e.Node.Text;
        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        // The text is measured with unbounded width so the badge can be placed 5 pixels after the
        // real end of the text.
        int textWidth = TextRenderer.MeasureText(e.Graphics, text, tree.Font,
            new Size(int.MaxValue, e.Bounds.Height), flags).Width;
        TextRenderer.DrawText(e.Graphics, text, tree.Font,
            new Rectangle(e.Bounds.X, e.Bounds.Y, textWidth, e.Bounds.Height),
            selected ? Navy : e.Node.ForeColor, flags);
        if (isCc)
        {
            // The badge is the width of "CC" plus 8 pixels and is inset 1 pixel above and below
            // within the row.
            int badgeWidth = TextRenderer.MeasureText("CC", tree.Font).Width + 8;
            var badge = new Rectangle(e.Bounds.X + textWidth + 5, e.Bounds.Y + 1, badgeWidth, e.Bounds.Height - 2);
            using (var brush = new SolidBrush(CcMarker.BadgeColor))
                e.Graphics.FillRectangle(brush, badge);
            TextRenderer.DrawText(e.Graphics, "CC", tree.Font, badge, Color.Black,
                flags | TextFormatFlags.HorizontalCenter);
        }
        // The focus rectangle is drawn only while the tree itself has focus. Its width is clipped
        // to the visible client area.
        if ((e.State & TreeNodeStates.Focused) != 0 && tree.Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(e.Bounds.X, e.Bounds.Y,
                Math.Min(e.Bounds.Width, tree.ClientSize.Width - e.Bounds.X), e.Bounds.Height), Navy, background);
    }
}
/// <summary>
/// A tab control whose tab headers take no visible space, so switching pages is left to the menu
/// built by ConfigureShell.
/// </summary>
internal class WorkspaceTabs : TabControl
{
    public WorkspaceTabs()
    {
        this.Dock = DockStyle.Fill;
        SizeMode = TabSizeMode.Fixed;
        // A fixed 1x1 item size with flat buttons shrinks the tab headers to almost nothing.
        ItemSize = new Size(1, 1);
        Appearance = TabAppearance.FlatButtons;
        Padding = Point.Empty;
    }
    /// <summary>
    /// Reporting the whole client area as the display rectangle lets each page fill the control
    /// with no border or header offset.
    /// </summary>
    public override Rectangle DisplayRectangle
    {
        get { return new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height); }
    }
}

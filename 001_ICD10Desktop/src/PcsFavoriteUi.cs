/*
 * Builds shared pieces for PCS favorites: an add button and a read-only, single-row-select grid.
 * When clicked, the button pulls the current code text from the supplied function, validates it
 * with PcsFavoritesStore.CheckCodes, and opens a PcsFavoriteEditor for a new set.
 */
using System;
using System.Windows.Forms;

internal static class PcsFavoriteUi
{
    public static Button AddButton(Func<string> code)
    {
        Button button = UiTheme.Button("加入常用術式", false);
        button.Name = "AddPcsFavorite"; button.MinimumSize = new System.Drawing.Size(0, 30);
        // The button starts disabled, and nothing here enables it.
        button.Padding = new Padding(8, 2, 8, 2); button.Margin = new Padding(6, 2, 0, 0); button.Enabled = false;
        button.Click += (_, __) => {
            // Validation failures and editor errors appear as a message box rather than
            // propagating.
            try { string text = code(); PcsFavoritesStore.CheckCodes(text); using (PcsFavoriteEditor editor = new PcsFavoriteEditor(null, text)) editor.ShowDialog(button.FindForm()); }
            catch (Exception ex) { MessageBox.Show(button, ex.Message, "無法加入常用術式"); }
        };
        return button;
    }
    public static DataGridView Grid()
    {
        return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            MultiSelect = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.Color.White, BorderStyle = BorderStyle.None };
    }
}

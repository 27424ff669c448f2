/*
 * Builds the theme-selection pages of the settings screen and lets a grid tab reload its rows.
 * AddPreview draws one clickable card per theme tuple and hands each card to a shared
 * ThemeSelection object, which holds the key, the current value and the card list that the click
 * handlers and the save button act on. The four Page helpers pass a page to the Settings texts,
 * and GridTab.Reload rebinds its grid to whatever its load delegate returns.
 */
using System.Data;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>The settings navigation's group, icon, title and description of a page: the texts of MainForm.UI.cs.</summary>
    static string PageGroup(TabPage page) => SettingsGroup(page);
    static string PageIcon(TabPage page) => SettingsIcon(page);
    static string PageTitle(TabPage page) => SettingsTitle(page);
    static string PageDescription(TabPage page) => SettingsSubtitle(page);

    /// <summary>
    /// One card per theme. A click only marks the card; "Temayı Kaydet" stores the theme under key
    /// and repaints the main window or the open customer display.
    /// </summary>
    void AddPreview(TabPage page, string title, string key, string current, (string, Color, Color, Color)[] themes, bool mainScreen)
    {
        // All cards and the save button share this one object, so the selected index and the
        // settings key live in one place.
        var selection = new ThemeSelection { current = current, cards = new(), key = key, themes = themes, mainScreen = mainScreen, owner = this };
        // FindIndex returns -1 when no theme matches IsCurrent, and Math.Max turns that into 0, so
        // a stored theme that is unknown or deleted preselects the first card.
        selection.selected = Math.Max(0, Array.FindIndex(themes, selection.IsCurrent));
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(15), ColumnCount = 1, RowCount = 3, BackColor = Color.White };
        // Three rows: a fixed 44-pixel title, the card area taking all remaining height, and a
        // fixed 58-pixel save row.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = title, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 61, 99), Font = new Font(UiFonts.Family, 11, FontStyle.Bold) }, 0, 0);
        var cards = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        for (int i = 0; i < themes.Length; i++)
        {
            // The theme tuple and its index are copied into a per-card handler object, so each
            // card's click reports its own position and not the loop's final value.
            var theme = themes[i]; var click = new ThemeCardClick { theme = theme, item = i, themes = selection };
            // Main themes are (name, top, bottom, button); customer themes are (name, background, amount, caption).
            var card = new Panel { Width = 240, Height = 140, Margin = new Padding(8), Cursor = Cursors.Hand };
            // On the main screen the name text is always dark ink; customer cards use the theme's
            // fourth colour, the caption, on the theme background.
            var name = new Label { Dock = DockStyle.Top, Height = 36, Text = theme.Item1, TextAlign = ContentAlignment.MiddleCenter, BackColor = theme.Item2, ForeColor = mainScreen ? Color.FromArgb(20, 49, 83) : theme.Item4, Font = new Font(UiFonts.Family, 10, FontStyle.Bold) };
            // Main cards show a text sample on the bottom colour, while customer cards show a
            // large amount in the amount colour on the background, as the customer display would.
            var sample = new Label { Dock = DockStyle.Fill, Text = mainScreen ? "Cari • Stok • Satış" : "₺ 1.250,00", TextAlign = ContentAlignment.MiddleCenter, BackColor = mainScreen ? theme.Item3 : theme.Item2, ForeColor = mainScreen ? Color.FromArgb(20, 49, 83) : theme.Item3, Font = new Font(UiFonts.Family, mainScreen ? 10 : 18, FontStyle.Bold) };
            var strip = new Label { Dock = DockStyle.Bottom, Height = 26, BackColor = theme.Item4 };
            // The Fill label is added before the docked edges so that the top and bottom labels
            // take their edges first and the sample fills the space left between them.
            card.Controls.Add(sample); card.Controls.Add(strip); card.Controls.Add(name);
            // The handler is wired to the panel and to every label on it, because clicks on a
            // child label do not reach the panel.
            foreach (var part in new Control[] { card, name, sample, strip }) part.Click += click.Choose;
            selection.cards.Add(card); cards.Controls.Add(card);
        }
        // Refresh runs only after every card is in selection.cards.
        selection.Refresh(); layout.Controls.Add(cards, 0, 1);
        var save = new Button { Dock = DockStyle.Left, Width = 240, Text = "✓ Temayı Kaydet", BackColor = Color.FromArgb(41, 103, 190), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        save.FlatAppearance.BorderSize = 0; save.Click += selection.Save;
        layout.Controls.Add(save, 0, 2); page.Controls.Add(layout);
    }

    sealed partial class GridTab
    {
        /// <summary>Reads the rows the tab shows.</summary>
        public Func<DataTable>? load;

        /// <summary>
        /// With no load delegate the DataSource becomes null and the grid shows no rows.
        /// </summary>
        void Reload() => grid.DataSource = load?.Invoke();
    }
}

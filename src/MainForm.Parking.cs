/*
 * Refreshes the park button's caption, accessible description and drawing from the parked-sale
 * count. At zero it shows the plain caption.
 */
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    private void UpdateParkCount()
    {
        if (parkCountButton is null || parkCountButton.IsDisposed) return;
        parkCountButton.Text = parkedSales.Count == 0 ? "Park Et" : "Park Et " + parkedSales.Count;
        parkCountButton.AccessibleDescription = parkedSales.Count + " bekleyen park";
        parkCountButton.Invalidate();
    }
}

/*
 * Provides the form's shared database helpers and many of its event handlers for the customer
 * (cari) grid, the payment reminder badge and the session check. Tx opens a connection, starts a
 * transaction, passes both to the caller's work and commits only if that work returns normally.
 * Cmd runs one parameterized non-query inside such a transaction. Customer search typing restarts
 * a debounce timer whose tick reloads the list, and selection events are ignored while
 * refreshingCustomers is set. When the session check fails, the form stops its timer, warns the
 * user, sets passwordChangeForceLogout and closes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// If work throws, Commit is never reached: the exception propagates and the using declarations
    /// dispose the uncommitted transaction and the connection.
    /// </summary>
    internal static void Tx(Action<SqliteConnection,SqliteTransaction> work)
    {
        using var conn = Db.Open();
        using var tx = conn.BeginTransaction();
        work(conn, tx);
        tx.Commit();
    }

    internal static void Cmd(SqliteConnection conn, SqliteTransaction tx, string sql,
        params (string Name, object? Value)[] args)
    {
        using var cmd = conn.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
        foreach (var (Name, Value) in args) cmd.Parameters.AddWithValue(Name, Value);
        cmd.ExecuteNonQuery();
    }

    private void CheckReminderBadge()
    {
        // The popup is only attempted when this form is the active, enabled window and no reminder
        // list is already open.
        if (IsDisposed || !Enabled || reminderOpen || !ReferenceEquals(Form.ActiveForm, this)) return;
        // A permission check that throws is treated the same as a denial.
        try { if (!AuthService.Can("CARİ")) return; } catch { return; }
        // RefreshReminderBadge runs before the dashboard visibility test, so the badge count is
        // updated even when no popup follows; a zero count stops here.
        if (RefreshReminderBadge() == 0 || dashboardScreen?.Visible != true) return;
        // Once dismissed, the list stays hidden for the rest of the day. reminderNextPopup spaces out
        // later attempts.
        if (DateTime.Today == reminderDismissedDay || DateTime.Now < reminderNextPopup) return;
        try { ShowReminderList(automatic: true); }
        catch
        {
            // Liste açılamazsa çalışma durmaz; rozet uyarı gösterir ve
            // 15 dakika sonra yeniden denenir.
            reminderNextPopup = DateTime.Now.AddMinutes(15);
            if (reminderBadge is not null) reminderBadge.Text = "Ödemeler (!)";
        }
    }

    /// <summary>
    /// Only exact yyyy-MM-dd text parses; anything else, including empty or null input, returns "—"
    /// instead of throwing.
    /// </summary>
    internal static string FormatIsoDate(string iso)
    {
        if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return "—";
        return date.ToString("dd.MM.yyyy");
    }

    private void SecuritySessionTimer_Tick(object? sender, EventArgs e)
    {
        if (AuthService.SessionIsActive()) return;
        // The timer is stopped before the modal warning, so ticks during the dialog cannot show it
        // a second time.
        securitySessionTimer.Stop();
        RalranorDialogs.Show(this, "Hesabınız veya yetkileriniz değişti. Güvenlik için yeniden giriş yapın.", "RALRANOR Veresiye | Oturum Yenileme", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        // The flag is set before Close, so it is already true when the closing events run.
        passwordChangeForceLogout = true;
        Close();
    }

    private void BtnBackToDashboard_Click(object? sender, EventArgs e)
    {
        ShowBhsScreen();
    }

    /// <summary>
    /// stockNavigationMenu may be null, hence the null-conditional dispose.
    /// </summary>
    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e) { securitySessionTimer.Stop(); securitySessionTimer.Dispose(); cariSearchDebounce.Dispose(); stockNavigationMenu?.Dispose(); }

    private void BtnHome_Click(object? sender, EventArgs e)
    {
        ShowMainScreen(forceReload: true);
    }

    private void CariSearchDebounce_Tick(object? sender, EventArgs e)
    {
        // Stopping here makes each pause in typing trigger exactly one LoadCariler.
        cariSearchDebounce.Stop();
        LoadCariler();
    }

    private void TxtCariSearch_TextChanged(object? sender, EventArgs e)
    {
        // Yazarken tabloyu sarsmadan, kısa bir sessizlikten sonra yükle.
        cariSearchDebounce.Stop();
        // Stop followed by Start restarts the countdown, so every keystroke pushes the reload back
        // by a full interval.
        cariSearchDebounce.Start();
    }

    private void CarilerSelectionChanged(object? sender, EventArgs e)
    {
        // SelectCari is skipped while refreshingCustomers is set, so selection changes during a
        // list reload do not act on rows.
        if (!refreshingCustomers) SelectCari();
    }

    private void Cariler_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks have RowIndex -1 and are ignored; OpenCariDetail is posted to run after
        // the click event returns.
        if (e.RowIndex >= 0) BeginInvoke(new Action(OpenCariDetail));
    }

    private void BtnPrepareSaleForCustomer_Click(object? sender, EventArgs e)
    {
        PrepareSaleForCustomer();
    }

    private void BtnCariOpen_Click(object? sender, EventArgs e) => OpenCariDetail();

    private void BtnSatisListesi_Click(object? sender, EventArgs e) => OpenSelectedCariSales(true);

    private void BtnOdemeListesi_Click(object? sender, EventArgs e) => OpenSelectedCariSales(false);

    private void Cariler_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // A right click first moves selection and the current cell to the clicked row, so
        // SelectCari and later actions use that row.
        if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
        {
            cariler.ClearSelection();
            cariler.Rows[e.RowIndex].Selected = true;
            cariler.CurrentCell = cariler.Rows[e.RowIndex].Cells[e.ColumnIndex];
            SelectCari();
        }
    }

    private void Cariler_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Marking the key handled and suppressed keeps the grid from also applying its own
            // Enter handling.
            e.Handled = true;
            e.SuppressKeyPress = true;
            OpenCariDetail();
        }
    }

    /// <summary>
    /// Unlike the customer search, movement search reloads on every text change with no debounce.
    /// </summary>
    private void TxtHareketSearch_TextChanged(object? sender, EventArgs e) => LoadHareketler();

    private void CmbHareketFilter_SelectedIndexChanged(object? sender, EventArgs e) => LoadHareketler();

    private void BtnRefreshCariler_Click(object? sender, EventArgs e)
    {
        LoadCariler();
        // SelectCari runs again only when the reloaded grid has rows and a current row.
        if (cariler.Rows.Count > 0 && cariler.CurrentRow is not null) SelectCari();
    }
}

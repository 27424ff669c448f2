/*
 * Exercises the scale and POS integrations through the real main window rather than through device
 * code alone: settings tabs that save a passive profile and read it back, simulated scale readings
 * that reach the basket, the offline POS simulator, request validation in POS preparation, and the
 * device activity report. Each UI test starts from a fresh data root with a signed-in
 * administrator, answers the modal windows through Dialogs and reaches private members by
 * reflection. Tests then check the stored profiles, the basket, the log table and the report
 * grids.
 */
using System.Data;
using RALRANOR.Veresiye.DeviceIntegrations;

namespace RALRANOR.Veresiye.Tests;

/// <summary>
/// Shares the "data" collection so these tests never run alongside other classes that replace the
/// same static data root.
/// </summary>
[Collection("data")]
public class DeviceTests
{
    /// <summary>The settings screen's tab; it is rebuilt each time, so it reads the stored profile again.</summary>
    static TabPage Tab(MainForm main, string title)
    {
        // Calling the settings screen again builds a fresh set of tabs from what is stored.
        Ui.Call(main, "ShowSettingsV17");
        // Last rather than First, so that if a page from an earlier build is still among the
        // descendants, the newest one is used.
        return Ui.Descendants(main).OfType<TabPage>().Last(p => p.Text == title);
    }

    /// <summary>Runs the button's handler; the button may sit on a tab that is not in front.</summary>
    static void Click(Control root, string text) => Ui.Call(Ui.Button(root, text), "OnClick", EventArgs.Empty);

    /// <summary>An active kg product on PLU 7: 240,00 TL per kg, 10 kg in stock.</summary>
    static int KgProduct() =>
        Convert.ToInt32(Db.Scalar("INSERT INTO urunler(barkod,ad,birim,satis_kurus,stok_milli,plu,kdv_yuzde) VALUES('TB7','Beyaz Peynir','kg',24000,10000,7,1); SELECT last_insert_rowid()"));

    /// <summary>The PLU screen's "Teraziden Çağır (TEST)": the pending product, then the test weight window.</summary>
    static void CallScale(MainForm main, int id)
    {
        // Stores the id boxed as int?, the same as a nullable int field holds, before the
        // simulated weight window runs.
        main.GetType().GetField("pendingPluScaleProductId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(main, (int?)id);
        Ui.Call(main, "SimulateScaleForPluProduct", id, "Beyaz Peynir");
    }

    [Fact]
    public void ScaleSettingsTabSavesAProfileAndReadsItBack()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        var page = Tab(main, "Terazi Entegrasyonu");
        // The tab's controls are told apart by their limits: MaxLength 100 is the model box, 255
        // the host and Maximum 65535 the port.
        Ui.Descendants(page).OfType<TextBox>().First(t => t.MaxLength == 100).Text = "PR-PLUS";
        // Index 1 of the connection list is expected back below as DeviceConnection.Tcp.
        Ui.Descendants(page).OfType<ComboBox>().First(c => c.Items.Contains("Ethernet / TCP")).SelectedIndex = 1;
        Ui.Descendants(page).OfType<TextBox>().First(t => t.MaxLength == 255).Text = "192.168.1.20";
        Ui.Descendants(page).OfType<NumericUpDown>().First(n => n.Maximum == 65535).Value = 5001;
        Click(page, "Bağlantı Profilini Kaydet");
        // Saving reports on a label, not in a modal window.
        Assert.Empty(dialogs.Seen);
        Assert.Contains(Ui.Descendants(page).OfType<Label>(), l => l.Text == "Profil pasif olarak kaydedildi. Gerçek cihaz bağlantısı açılmadı.");

        var profile = Assert.Single(DeviceProfileStore.ReadSafe().Profiles);
        // The vendor is never typed, so "CAS" comes from the tab itself; Enabled stays false
        // because the profile is saved passively.
        Assert.Equal((DeviceKind.Scale, "CAS", "PR-PLUS", DeviceConnection.Tcp, "192.168.1.20", 5001, false), (profile.Kind, profile.Vendor, profile.Model, profile.Connection, profile.Host, profile.TcpPort, profile.Enabled));
        // Rebuilding the tab proves the fields are filled from the stored profile, not left from
        // the edits above.
        var again = Tab(main, "Terazi Entegrasyonu");
        Assert.Equal("PR-PLUS", Ui.Descendants(again).OfType<TextBox>().First(t => t.MaxLength == 100).Text);
        Assert.Equal(1, Ui.Descendants(again).OfType<ComboBox>().First(c => c.Items.Contains("Ethernet / TCP")).SelectedIndex);
        main.Close();
    }

    [Fact]
    public void SimulatedScaleReadingForAKgPluProductGoesIntoTheBasket()
    {
        TestRoot.WithAdmin();
        var id = KgProduct();
        // Only the basket confirmation gets Yes; any other window is closed with OK.
        using var dialogs = new Dialogs(f => f.Text.Contains("Terazi Sepet") ? DialogResult.Yes : DialogResult.OK);
        using var main = Ui.OpenMain();
        CallScale(main, id);
        var item = Assert.Single(Ui.Field<System.Collections.IList>(main, "basket").Cast<object>());
        // 1,250 kg at 24000 kuruş per kg gives 24000 × 1.25 = 30000 kuruş, the 300,00 ₺ checked
        // next.
        Assert.Equal("BasketItem { ProductId = " + id + ", Name = Beyaz Peynir, UnitCents = 24000, QuantityMilli = 1250, VatRate = 1, OriginalUnitCents = 24000, LineDiscountCents = 0 }", item.ToString());
        Assert.Contains(dialogs.Seen, s => s.Contains("Sepete eklenecek tutar: 300,00 ₺"));
        main.Close();
    }

    [Fact]
    public void UnstableZeroOrRepeatedReadingIsRefused()
    {
        TestRoot.WithAdmin();
        KgProduct();
        using var dialogs = new Dialogs(f => DialogResult.Yes);
        using var main = Ui.OpenMain();
        // Calls the private method with an out parameter; reflection writes the message back into
        // args[1].
        string Try(decimal kg, bool stable, string code = "PLU-7", string source = "SIMULATOR-1")
        {
            var args = new object?[] { new ScaleReading(kg, stable, DateTimeOffset.Now, code, source), null };
            Ui.Call(main, "TryAddSimulatedScaleToBasket", args);
            return (string)args[1]!;
        }
        const string refused = "Ağırlık geçersiz, eski, sabit değil veya daha önce aktarıldı.";
        // Each of these three readings is refused: one unstable, one zero and one from a source
        // other than the simulator.
        Assert.Equal(refused, Try(1.5m, false));
        Assert.Equal(refused, Try(0m, true));
        Assert.Equal(refused, Try(1.5m, true, source: "TERAZI-1"));
        // 10.001 kg is above the 10 kg (10000 milli) in stock, so this fails before anything is
        // added.
        Assert.Equal("Stok yetersiz. Sepete ürün eklenmedi.", Try(10.001m, true));
        Assert.Equal("Bu kodda kayıtlı aktif ürün bulunamadı.", Try(1.5m, true, "PLU-8"));
        Assert.EndsWith("sepete eklendi.", Try(1.5m, true));
        // The same reading as the accepted one is refused as already transferred, even with a new
        // timestamp.
        Assert.Equal(refused, Try(1.5m, true));
        main.Close();
    }

    [Fact]
    public void PosTabSavesAProfileAndTheSimulatorApprovesDeclinesAndCancels()
    {
        TestRoot.WithAdmin();
        using var dialogs = new Dialogs();
        using var main = Ui.OpenMain();
        var page = Tab(main, "POS Cihazı Entegrasyonu");
        Ui.Descendants(page).OfType<TextBox>().First(t => t.MaxLength == 100).Text = "Move 5000";
        Click(page, "POS Profilini Pasif Kaydet");
        // Single per kind shows the second save below replaces the POS profile instead of adding
        // one.
        Assert.Equal("Move 5000", DeviceProfileStore.ReadSafe().Profiles.Single(p => p.Kind == DeviceKind.PaymentTerminal).Model);
        Ui.Descendants(page).OfType<ComboBox>().First(c => c.Items.Contains("Ethernet / TCP")).SelectedIndex = 2;
        Click(page, "POS Profilini Pasif Kaydet");
        Assert.Equal(DeviceConnection.Sdk, DeviceProfileStore.ReadSafe().Profiles.Single(p => p.Kind == DeviceKind.PaymentTerminal).Connection);

        var scenario = Ui.Descendants(page).OfType<ComboBox>().First(c => c.Items.Contains("Başarılı ödeme (sanal)"));
        // The label is found by its starting text before any payment, then kept because its text
        // changes.
        var result = Ui.Descendants(page).OfType<Label>().First(l => l.Text.StartsWith("Hazır • Çevrimdışı simülatör"));
        string Pay(int index)
        {
            // Starts a new test transaction each time, so the three scenarios are logged as three
            // rows.
            Click(page, "YENİ TEST İŞLEMİ");
            scenario.SelectedIndex = index;
            Click(page, "SANAL ÖDEMEYİ TEST ET");
            return result.Text;
        }
        Assert.StartsWith("Approved: SIMÜLASYON: onaylandı, gerçek tahsilat yok.", Pay(0));
        Assert.StartsWith("Declined: SIMÜLASYON: banka reddi, gerçek işlem yok.", Pay(1));
        Assert.StartsWith("Cancelled: SIMÜLASYON: iptal, gerçek işlem yok.", Pay(2));
        Click(page, "İŞLEM SONUCUNU SORGULA");
        Assert.Contains("Çekilen gerçek tutar: 0", result.Text);
        // Sorted by status, the three outcomes come back in alphabetical order.
        Assert.Equal(new[] { "Approved", "Cancelled", "Declined" }, Db.Query("SELECT durum FROM cihaz_islem_gunlugu WHERE kaynak='POS_TEST' ORDER BY durum").Rows.Cast<DataRow>().Select(r => (string)r[0]));
        Assert.Empty(dialogs.Seen);
        main.Close();
    }

    [Fact]
    public void PosConnectionPreparationValidatesARequest()
    {
        var preparation = new PosConnectionPreparation();
        var prepared = preparation.Prepare(new PaymentRequest("POS-1", 12550, "TRY"));
        Assert.Equal(PosTransactionState.Prepared, prepared.Status);
        // Preparing the same request twice returns the very same object.
        Assert.Same(prepared, preparation.Prepare(new PaymentRequest("POS-1", 12550, "TRY")));
        const string invalid = "Geçerli işlem kimliği, pozitif kuruş tutarı ve TRY zorunludur.";
        // A zero amount, a currency other than TRY and a blank id all fail with the same message.
        Assert.Equal(invalid, Assert.Throws<ArgumentException>(() => preparation.Prepare(new PaymentRequest("POS-2", 0, "TRY"))).Message);
        Assert.Equal(invalid, Assert.Throws<ArgumentException>(() => preparation.Prepare(new PaymentRequest("POS-2", 100, "EUR"))).Message);
        Assert.Equal(invalid, Assert.Throws<ArgumentException>(() => preparation.Prepare(new PaymentRequest(" ", 100, "TRY"))).Message);
        // Reusing a prepared id with another amount is a different error from invalid input.
        Assert.Equal("Aynı işlem kimliği farklı tutarla kullanılamaz.", Assert.Throws<InvalidOperationException>(() => preparation.Prepare(new PaymentRequest("POS-1", 100, "TRY"))).Message);
        Assert.Equal(PosTransactionState.Uncertain, preparation.MarkUncertain("POS-1").Status);
        // POS-2 was never prepared, because every request for it was rejected above.
        Assert.Equal("Yerel hazırlık kaydı bulunamadı. Terminal sorgusu yapılmadı.", Assert.Throws<InvalidOperationException>(() => preparation.QueryLocal("POS-2")).Message);
    }

    [Fact]
    public void DeviceActivityReportListsScaleAndPosActions()
    {
        TestRoot.WithAdmin();
        var id = KgProduct();
        DataTable? shown = null;
        using var dialogs = new Dialogs(f =>
        {
            // The report windows are recognized by title; their grid is captured and the window
            // closed, so shown holds the latest report.
            if (f.Text.StartsWith("RALRANOR • POS") || f.Text.StartsWith("RALRANOR • Terazi İşlemleri"))
            { shown = (DataTable)Ui.Descendants(f).OfType<DataGridView>().Single().DataSource; return DialogResult.Cancel; }
            return f.Text.Contains("Terazi Sepet") ? DialogResult.Yes : DialogResult.OK;
        });
        using var main = Ui.OpenMain();
        CallScale(main, id);
        // Runs the simulator directly to log one declined 10 TL POS_TEST row.
        new PaymentSimulation().Start("TEST-RAPOR", 10m, PaymentSimulationScenario.Declined);

        Ui.Call(main, "ShowDeviceActivityReport", "TERAZI_TEST", "Terazi İşlemleri • TEST", false);
        var scale = Assert.Single(shown!.Rows.Cast<DataRow>());
        // Amounts appear with a dot, such as "1.250" and "300.00", even under the tr-TR culture
        // that TestRoot sets.
        Assert.Equal(("AKTARILDI", "Beyaz Peynir", "1.250", "300.00", "yonetici"), ((string)scale["Durum"], (string)scale["Ürün"], (string)scale["Miktar (kg)"], (string)scale["Tutar (TL)"], (string)scale["Kullanıcı"]));
        Ui.Call(main, "ShowDeviceActivityReport", "POS_TEST", "POS İptal / Hata • TEST", true);
        var pos = Assert.Single(shown!.Rows.Cast<DataRow>());
        Assert.Equal(("Declined", "TEST-RAPOR", "10.00"), ((string)pos["Durum"], (string)pos["İşlem Kimliği"], (string)pos["Tutar (TL)"]));
        main.Close();
    }
}

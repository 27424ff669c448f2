/*
 * Builds shared UI pieces and text for the main form. BalanceCard creates a two-row panel and
 * returns its value label through an out parameter for the caller to update. CariBalanceText and
 * Heading turn a cent amount or a title into display text and a label. Four switch expressions map
 * a settings TabPage's exact Text caption to a group, title, icon and subtitle, and fall back to a
 * default when the caption is not listed.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    internal static Control BalanceCard(string caption, Color bg, Color fg, out Label value)
    {
        // The caption takes the top 35% and the value the bottom 65% of the card.
        var card = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = bg, Margin = new Padding(4), Padding = new Padding(5) };
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        var title = Txt(caption, 8, true, fg);
        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.MiddleCenter;
        // The value label starts as "—" until the caller writes a balance into the returned label.
        value = new StableBalanceLabel(22) { Text = "—", Dock = DockStyle.Fill, ForeColor = fg, BackColor = bg, Margin = Padding.Empty };
        card.Controls.Add(title, 0, 0);
        card.Controls.Add(value, 0, 1);
        return card;
    }

    internal static string CariBalanceText(long cents)
    {
        // The sign picks the suffix and only the magnitude is formatted: -1500 gives Money(1500) +
        // " (Borç)", 1500 gives " (Alacak)", and 0 gives " (Kapalı)".
        return Money(Math.Abs(cents)) + (cents > 0 ? " (Alacak)" : cents < 0 ? " (Borç)" : " (Kapalı)");
    }

    internal static Label Heading(string text, float size = 12, Color? color = null)
    {
        // A null color falls back to the fixed dark blue, and AutoEllipsis shortens text that does
        // not fit.
        return new Label
        {
            Text = text,
            Font = new Font(UiFonts.Family, size, FontStyle.Bold),
            ForeColor = color ?? Color.FromArgb(13, 43, 83),
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Fill,
            AutoEllipsis = true
        };
    }

    /// <summary>
    /// Matching is on the exact caption; any unlisted caption joins the "Genel" group.
    /// </summary>
    internal static string SettingsGroup(TabPage p) => p.Text switch
    {
        "Firma Bilgileri" or "Yazıcı / Çıktı" or "Müşteri Ekranı" or "Tema Renkleri" => "Genel",
        "Excel Aktarım" or "Stok / Kategoriler" => "Stok ve Aktarım",
        "Sistem Kontrolü" or "Genel / Lisans" or "Program Güncelleme" or "Yedekleme ve Kurtarma" => "Veri ve Program",
        "Terazi Entegrasyonu" or "POS Cihazı Entegrasyonu" => "Cihazlar",
        "Kullanıcı ve Güvenlik" => "Güvenlik",
        _ => "Genel"
    };

    /// <summary>
    /// Six captions get new wording, while the rest and any unknown caption come back unchanged.
    /// </summary>
    internal static string SettingsTitle(TabPage p) => p.Text switch
    {
        "Firma Bilgileri" => "Firma Bilgileri",
        "Yazıcı / Çıktı" => "Yazıcı ve Çıktı",
        "Stok / Kategoriler" => "Stok ve Kategoriler",
        "Müşteri Ekranı" => "Müşteri Ekranı",
        "Tema Renkleri" => "Tema ve Görünüm",
        "Excel Aktarım" => "Excel Aktar / İçe Aktar",
        "Genel / Lisans" => "Program ve Lisans",
        "Program Güncelleme" => "Program Güncelleme",
        "Yedekleme ve Kurtarma" => "Yedekleme ve Kurtarma",
        "Sistem Kontrolü" => "Sistem Kontrolleri",
        "Terazi Entegrasyonu" => "Terazi Entegrasyonu",
        "POS Cihazı Entegrasyonu" => "POS Cihazı Entegrasyonu",
        "Kullanıcı ve Güvenlik" => "Kullanıcı ve Güvenlik",
        _ => p.Text
    };

    /// <summary>
    /// Several pages share a symbol; "Genel / Lisans" and "Program Güncelleme" have no case of
    /// their own and fall to "◇".
    /// </summary>
    internal static string SettingsIcon(TabPage p) => p.Text switch
    {
        "Firma Bilgileri" => "▣",
        "Yazıcı / Çıktı" => "▤",
        "Stok / Kategoriler" => "⬡",
        "Müşteri Ekranı" => "▣",
        "Tema Renkleri" => "◉",
        "Excel Aktarım" => "▥",
        "Yedekleme ve Kurtarma" => "▤",
        "Sistem Kontrolü" => "◈",
        "Terazi Entegrasyonu" => "⚖",
        "POS Cihazı Entegrasyonu" => "▣",
        "Kullanıcı ve Güvenlik" => "♙",
        _ => "◇"
    };

    /// <summary>
    /// Captions without a case, including any added later, get the generic "Program ayarları"
    /// subtitle.
    /// </summary>
    internal static string SettingsSubtitle(TabPage p) => p.Text switch
    {
        "Stok / Kategoriler" => "Stok kodları, kategori ve ürün ayarları",
        "Müşteri Ekranı" => "İkinci ekran ve müşteri görünümü",
        "Firma Bilgileri" => "Firma adı, iletişim ve logo",
        "Yazıcı / Çıktı" => "Fiş yazıcısı ve çıktı ayarları",
        "Tema Renkleri" => "Açık arayüz renkleri",
        "Excel Aktarım" => "Ürün, cari ve stok veri aktarımı",
        "Yedekleme ve Kurtarma" => "Tam yedek, doğrulama ve kurtarma",
        "Genel / Lisans" => "Lisans ve genel program bilgileri",
        "Program Güncelleme" => "İmzalı paket ve internet kontrolü",
        "Sistem Kontrolü" => "Veri bütünlüğü ve bakım araçları",
        "Terazi Entegrasyonu" => "TEST simülatörü ve bağlantı profilleri",
        "POS Cihazı Entegrasyonu" => "TEST ve cihaz bağlantı ayarları",
        "Kullanıcı ve Güvenlik" => "Personel hesapları ve yetkileri",
        _ => "Program ayarları"
    };
}

/*
 * Sales basket operations: parsing quantities, adding items by barcode or PLU, and stepping,
 * changing or removing lines. Quantities are kept in thousandths (milli) and prices in kuruş.
 * pendingBarcodeQuantity carries a prefix quantity from input such as "3*barcode" to the next add
 * and is reset only after a successful add. Each basket change ends in RefreshBasket, which
 * rebuilds the grid, the customer screen and the totals, and checks that the VAT lines add up to
 * the total. Stock checks compare the requested total against the stok_milli value read at the
 * moment of the change.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using static RALRANOR.Veresiye.UiStyle;

namespace RALRANOR.Veresiye;

public sealed partial class MainForm
{
    /// <summary>
    /// Case-insensitive match on three spellings. Null or any other unit is treated as a piece
    /// unit.
    /// </summary>
    private static bool IsWeightUnit(string? unit)
    {
        var value = (unit ?? "").Trim().ToLowerInvariant();
        return value is "kg" or "kilogram" or "kilo";
    }

    /// <summary>
    /// Converts text to thousandths. Kilograms allow up to 3 decimals with a comma or a dot, while
    /// piece units allow whole numbers only, and both allow up to 6 integer digits. For example,
    /// "1,25" kg becomes 1250, and "2.5" for pieces fails the regex. Zero is rejected.
    /// </summary>
    private static bool TryQuantityMilli(string raw, bool kilograms, out long milli)
    {
        milli = 0;
        string value = (raw ?? "").Trim();
        if (!Regex.IsMatch(value, kilograms ? "^[0-9]{1,6}([,.][0-9]{1,3})?$" : "^[0-9]{1,6}$"))
            return false;
        // Replacing the comma lets a comma-decimal value parse under the invariant culture.
        if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal quantity) || quantity <= 0 || quantity > 1000000)
            return false;
        milli = checked((long)(quantity * 1000));
        return milli > 0;
    }

    private bool SetPendingQuantity(string text)
    {
        // Parsed as kilograms so decimals are accepted here. The per-product unit rule is enforced
        // later in AddToBasket.
        if (!TryQuantityMilli(text, true, out long value)) return false;
        // Stored in whole units, so "0,5" becomes 500 milli and then 0.5.
        pendingBarcodeQuantity = value / 1000m;
        barcodeInput.PlaceholderText = $"{pendingBarcodeQuantity:0.###} miktar bekliyor → barkod okutun";
        fastHint.Text = $"  SONRAKİ ÜRÜN: {pendingBarcodeQuantity:0.###} MİKTAR   •   Barkod okutun veya PLU seçin";
        return true;
    }

    private void ResetPendingQuantity()
    {
        pendingBarcodeQuantity = 1;
        barcodeInput.PlaceholderText = "Adet* veya adet+ → barkod okutun...";
    }

    private void AddBarcode()
    {
        string raw = barcodeInput.Text.Trim();
        if (raw.Length == 0) return;
        // Splits input such as "3*8690001" or "0,75 + 123" into a quantity and a barcode. An
        // invalid quantity aborts before any lookup.
        var quantityMatch = Regex.Match(raw, @"^([0-9]{1,6}(?:[,.][0-9]{1,3})?)\s*[*+]\s*(.+)$");
        if (quantityMatch.Success)
        {
            if (!SetPendingQuantity(quantityMatch.Groups[1].Value)) return;
            raw = quantityMatch.Groups[2].Value.Trim();
        }
        // If several active products share the barcode, the first row is used.
        var products=Db.Query("SELECT id,ad,satis_kurus FROM urunler WHERE barkod=@b AND aktif=1",("@b",raw));
        if(products.Rows.Count==0){RalranorDialogs.Show("Barkod bulunamadı: "+raw,"RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None);barcodeInput.SelectAll();return;}
        DataRow product=products.Rows[0];
        // The input is cleared only on success, so a failed scan can be corrected and retried.
        if(AddToBasket(Convert.ToInt32(product["id"]),product["ad"].ToString()!,Convert.ToInt64(product["satis_kurus"])))barcodeInput.Clear();
        barcodeInput.Focus();
    }

    private bool AddToBasket(int id,string name,long cents)
    {
        // A zero or negative price is rejected before any database query.
        if(cents<=0)
        {
            RalranorDialogs.Show(this,name+" ürününün satış fiyatı tanımlı değil (0,00 ₺).\nÖnce Stok Yönetimi > Ürün Düzenle bölümünden fiyat belirleyin.","RALRANOR | Fiyatı Olmayan Ürün",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return false;
        }
        var rows=Db.Query("SELECT stok_milli,kdv_yuzde,birim FROM urunler WHERE id=@id AND aktif=1",("@id",id));
        if(rows.Rows.Count==0){RalranorDialogs.Show("Ürün bulunamadı.","RALRANOR | Bilgi",MessageBoxButtons.OK,MessageBoxIcon.None);return false;}
        // A missing VAT rate blocks the add, since the basket totals need a rate on every line.
        if(rows.Rows[0]["kdv_yuzde"]==DBNull.Value)
        {
            RalranorDialogs.Show(name+" için KDV oranı seçilmemiş. Stok Yönetimi'nden ürün kartını düzenleyin.","KDV oranı eksik",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return false;
        }
        bool weighted=IsWeightUnit(rows.Rows[0]["birim"]?.ToString());
        // The pending quantity goes through an invariant string so the unit rule applies. For
        // example, a pending 1.5 on a piece product fails the integer regex, and the pending
        // quantity stays set for the next attempt.
        if(!TryQuantityMilli(pendingBarcodeQuantity.ToString(CultureInfo.InvariantCulture),weighted,out long quantityMilli))
        {RalranorWarningDialog.Show(this,"Miktar Geçersiz",weighted?"Kilogram için en fazla 3 ondalık hane girin.":"Adetli ürünlerde yalnızca tam sayı girilebilir.",warningSoundEnabled);return false;}
        // The stock check covers the existing line plus the new amount. For example, 2000 already
        // in the basket plus 1000 against a stock of 2500 gives 3000, which is rejected.
        int basketIndex=basket.FindIndex(x=>x.ProductId==id); long requested=(basketIndex<0?0:basket[basketIndex].QuantityMilli)+quantityMilli;
        if(requested>Convert.ToInt64(rows.Rows[0][0])){RalranorWarningDialog.Show(this,"Stok Yetersiz",name+" için istenen miktarda stok yok. Ürün sepete eklenmedi.",warningSoundEnabled,"Stok yetersiz",warningSpeechEnabled);return false;}
        // An existing line only grows and keeps its unit price. A new line gets the price with the
        // current basket discount applied, with the undiscounted price kept in OriginalUnitCents.
        if(basketIndex>=0)basket[basketIndex]=basket[basketIndex] with {QuantityMilli=basket[basketIndex].QuantityMilli+quantityMilli};else basket.Add(new BasketItem(id,name,DiscountedUnitCents(cents),quantityMilli,Convert.ToInt32(rows.Rows[0]["kdv_yuzde"])){OriginalUnitCents=cents});
        customerScreenLastTouchedProductId=id;
        ResetPendingQuantity();
        RefreshBasket();
        return true;
    }

    private void StepBasketQuantity(int index, int direction)
    {
        // Only single steps of −1 or +1 are accepted.
        if (index < 0 || index >= basket.Count || (direction != -1 && direction != 1)) return;
        var item = basket[index];
        long next;
        // A step is always one whole unit (1000 milli), even for weighted products. For example,
        // 0.250 kg minus one step gives −750, which shows the limit warning.
        try { next = checked(item.QuantityMilli + direction * 1000L); }
        catch (OverflowException) { return; }

        if (next <= 0)
        {
            RalranorWarningDialog.Show(this, "Miktar Sınırı", "Ürünü silmek için kırmızı × butonunu kullanın.", warningSoundEnabled);
            return;
        }
        // Only increases re-check stock. Decreases that stay above zero are always allowed.
        if (direction > 0)
        {
            var stock = Db.Query("SELECT stok_milli FROM urunler WHERE id=@id AND aktif=1", ("@id", item.ProductId));
            if (stock.Rows.Count == 0 || next > Convert.ToInt64(stock.Rows[0][0]))
            {
                RalranorWarningDialog.Show(this, "Stok Yetersiz", item.Name + " için yeterli stok bulunmuyor. Miktar değiştirilmedi.", warningSoundEnabled, "Stok yetersiz", warningSpeechEnabled);
                return;
            }
        }
        basket[index] = item with { QuantityMilli = next };
        RefreshBasket();
        // Reselects the quantity cell of the same row after the grid has been rebuilt.
        if (index < basketGrid.Rows.Count) basketGrid.CurrentCell = basketGrid.Rows[index].Cells["Adet"];
    }

    private void RemoveBasketRow(int index)
    {
        if (index < 0 || index >= basket.Count) return;
        basket.RemoveAt(index);
        RefreshBasket();
        // Selection moves to the row now at that index, or to the last row when the removed row
        // was last.
        if (basket.Count > 0) basketGrid.CurrentCell = basketGrid.Rows[Math.Min(index, basket.Count - 1)].Cells["Adet"];
    }

    private void RefreshBasket()
    {
        // An empty basket clears the basket discount so the next sale starts without it.
        if (basket.Count == 0)
            basketDiscountPercent = 0;

        var t=new DataTable();
        t.Columns.Add("Ürün");
        t.Columns.Add("Adet");
        t.Columns.Add("KDV");
        t.Columns.Add("Birim Fiyat");
        t.Columns.Add("Tutar");
        foreach(var item in basket)
        {
            // Whole quantities are shown without decimals and fractional ones with three, so 2000
            // shows as 2 and 1250 as 1.250 in the current culture's format.
            string quantity = item.QuantityMilli % 1000 == 0 ? (item.QuantityMilli / 1000).ToString("N0") : (item.QuantityMilli / 1000m).ToString("N3");
            // Line amount is unit price × milli / 1000, rounded half away from zero. For example,
            // 1999 × 750 / 1000 = 1499.25, which becomes 1499.
            t.Rows.Add(item.Name,quantity,"%"+item.VatRate,Money(item.UnitCents),Money((long)decimal.Round(item.UnitCents*item.QuantityMilli/1000m,0,MidpointRounding.AwayFromZero)));
        }
        basketGrid.DataSource=t;
        UpdateCustomerScreen();
        // The total comes from basketSum, not from the displayed line amounts.
        long total=basketSum;saleTotal.Text=Money(total);
        if(basket.Count==0){saleSubtotal.Text=Money(0);saleVatTotal.Text=Money(0);saleVatTotal.ForeColor=Color.FromArgb(217,106,12);return;}
        try
        {
            var lines = CurrentVatLines();
            long net = lines.Sum(line => line.Net);
            long vat = lines.Sum(line => line.Vat);
            // If CurrentVatLines fails or its net plus VAT differs from the total, placeholders
            // are shown instead of a wrong split.
            if (checked(net + vat) != total) throw new InvalidOperationException("KDV toplamı satış toplamıyla uyuşmuyor.");
            saleSubtotal.Text = Money(net);
            saleVatTotal.Text = Money(vat);
            saleVatTotal.ForeColor = Color.FromArgb(217, 106, 12);
        }
        catch (Exception)
        {
            saleSubtotal.Text = "—";
            saleVatTotal.Text = "KDV seçiniz";
            saleVatTotal.ForeColor = Red;
        }
    }

    private void ChangeBasketQuantity(int? rowIndex = null)
    {
        // An explicit row index wins; otherwise the grid's current row is used.
        int index = rowIndex ?? basketGrid.CurrentRow?.Index ?? -1;
        if (index < 0 || index >= basket.Count)
        {
            RalranorWarningDialog.Show(this, "Sepetten Ürün Seçin", "Miktarını değiştirmek istediğiniz ürünü seçin.", warningSoundEnabled);
            return;
        }
        var item = basket[index];
        var productRows = Db.Query("SELECT stok_milli,birim FROM urunler WHERE id=@id AND aktif=1", ("@id", item.ProductId));
        if (productRows.Rows.Count == 0)
        {
            RalranorWarningDialog.Show(this, "Ürün Bulunamadı", "Ürün stok kaydına ulaşılamıyor.", warningSoundEnabled);
            return;
        }
        long available = Convert.ToInt64(productRows.Rows[0]["stok_milli"]);
        bool weighted = IsWeightUnit(productRows.Rows[0]["birim"]?.ToString());
        // The smallest sellable amount is 1 milli for weighted products and one whole unit for
        // piece products.
        long minimum = weighted ? 1 : 1000;
        if (available < minimum)
        {
            RalranorWarningDialog.Show(this, "Stok Yetersiz", "Bu ürün için satılabilir stok yok.", warningSoundEnabled);
            return;
        }
        if (!BasketQuantityDialog.TryChoose(this, item.Name, item.QuantityMilli, available, weighted, out long newQuantity, warningSoundEnabled, warningSpeechEnabled)) return;

        // Stock and unit are re-read after the dialog closes because they may have changed while
        // it was open. Any mismatch cancels the change.
        var freshRows = Db.Query("SELECT stok_milli,birim FROM urunler WHERE id=@id AND aktif=1", ("@id", item.ProductId));
        if (freshRows.Rows.Count == 0 || newQuantity > Convert.ToInt64(freshRows.Rows[0]["stok_milli"]) ||
            IsWeightUnit(freshRows.Rows[0]["birim"]?.ToString()) != weighted)
        {
            RalranorWarningDialog.Show(this, "Stok Değişti", "Miktar doğrulanamadı; işlem iptal edildi.", warningSoundEnabled);
            return;
        }
        basket[index] = item with { QuantityMilli = newQuantity };
        customerScreenLastTouchedProductId = item.ProductId;
        RefreshBasket();
    }

    private long DiscountedUnitCents(long originalCents)
    {
        // For example, 1250 kuruş at 10% gives 1125, and at 15% gives 1062.5, which rounds to
        // 1063.
        return (long)decimal.Round(originalCents * (100m - basketDiscountPercent) / 100m, 0, MidpointRounding.AwayFromZero);
    }

    private static long EffectiveDiscountedUnit(BasketItem item, decimal percent)
    {
        // Applies the percentage to the original price, then subtracts the line discount. For
        // example, 1000 at 5% gives 950, and minus 50 gives 900. Overflow throws.
        return checked((long)decimal.Round(item.OriginalUnitCents * (100m - percent) / 100m, 0, MidpointRounding.AwayFromZero) - item.LineDiscountCents);
    }
}

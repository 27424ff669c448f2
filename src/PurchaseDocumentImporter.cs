/*
 * Turns a purchase invoice file into an unsaved Draft of supplier, invoice number, date and lines
 * for staff to check. Load checks the file's size and extension, then hands it to ReadXml for
 * UBL-TR invoices or to ReadPdf for text PDFs. Each reader either returns a Draft with one to 500
 * lines and a warning text, or throws InvalidOperationException with a Turkish message. The XML
 * reader matches elements by local name only, through Child and Path, so namespace prefixes do not
 * matter. The PDF reader keeps only rows that fit a strict pattern and leaves supplier, number and
 * date empty.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;

namespace RALRANOR.Veresiye;

internal static class PurchaseDocumentImporter
{
    /// <summary>
    /// VatPercent is always 0, 1, 10 or 20 in both readers: ReadXml checks it explicitly, and
    /// ReadPdf's pattern admits nothing else.
    /// </summary>
    internal sealed record DraftLine(string Barcode, string Description, decimal Quantity, decimal UnitNet, int VatPercent);
    internal sealed record Draft(string Supplier, string InvoiceNumber, DateTime? Date, IReadOnlyList<DraftLine> Lines, string Warning);

    private static bool HasName(XElement e, string name) => e.Name.LocalName == name;
    private static XElement? Child(XElement? node, string name)
        => node?.Elements().FirstOrDefault(e => HasName(e, name));
    /// <summary>
    /// Takes the first matching child at each step. A missing step gives null, and that null
    /// carries through because Child accepts null, so callers get "" from Value instead of an
    /// exception.
    /// </summary>
    private static XElement? Path(XElement? node, params string[] path)
    {
        foreach (var name in path) node = Child(node, name);
        return node;
    }
    private static string Value(XElement? node) => node?.Value.Trim() ?? "";
    /// <summary>
    /// Accepts only a dot as the decimal point and a leading sign, with no thousands separators or
    /// exponents. For example, "1250.50" parses, but "1,250.50" throws with the field name in the
    /// message.
    /// </summary>
    private static decimal Number(string text, string field)
    {
        if (!decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            throw new InvalidOperationException($"{field} sayı olarak okunamadı: {text}");
        return n;
    }

    internal static Draft Load(string file)
    {
        var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
        var fi = new FileInfo(file);
        // Rejects a missing or empty file, or one over 10,485,760 bytes, before the extension is
        // even looked at.
        if (!fi.Exists || fi.Length == 0 || fi.Length > 10 * 1024 * 1024)
            throw new InvalidOperationException("Dosya boş ya da 10 MB sınırının üzerinde.");
        return ext switch
        {
            ".xml" => ReadXml(file),
            ".pdf" => ReadPdf(file),
            _ => throw new InvalidOperationException("Yalnızca .xml ve .pdf dosyaları kabul edilir.")
        };
    }

    private static Draft ReadXml(string file)
    {
        // A DTD makes the reader throw, no external resource is resolved, and entity expansion is
        // capped at zero characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 10_000_000,
            MaxCharactersFromEntities = 0
        };
        using var reader = XmlReader.Create(file, settings);
        var root = XDocument.Load(reader).Root;
        if (root?.Name.LocalName != "Invoice") throw new InvalidOperationException("UBL-TR Invoice biçiminde bir XML bekleniyor.");
        // Discount/charge lines cannot be reconciled safely with the line totals,
        // so such invoices are rejected instead of being imported.
        if (root.Descendants().Any(x => HasName(x, "AllowanceCharge")))
            throw new InvalidOperationException("Faturada iskonto/masraf alanları var; bunlar henüz güvenle aktarılamıyor. Elle giriş yapınız.");
        var number = Value(Child(root, "ID"));
        // A missing or malformed IssueDate gives a null date rather than an error.
        DateTime? date = DateTime.TryParseExact(Value(Child(root, "IssueDate")),
            "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        var party = Path(root, "AccountingSupplierParty", "Party");
        var supplier = Value(Path(party, "PartyName", "Name"));
        if (string.IsNullOrWhiteSpace(supplier))
            supplier = Value(Path(party, "PartyLegalEntity", "RegistrationName"));
        var currency = Value(Child(root, "DocumentCurrencyCode"));
        // An absent currency code is treated as TRY.
        if (currency.Length > 0 && currency != "TRY")
            throw new InvalidOperationException("Bu sürüm yalnızca TRY para birimli faturaları aktarabilir.");
        var lines = new List<DraftLine>();
        // Only InvoiceLine elements that are direct children of the root are read.
        foreach (var ln in root.Elements().Where(x => HasName(x, "InvoiceLine")))
        {
            var item = Child(ln, "Item");
            var code = Value(Path(item, "StandardItemIdentification", "ID"));
            // The standard item ID is preferred and the seller's ID is used as a fallback. The
            // code may stay empty.
            if (code.Length == 0) code = Value(Path(item, "SellersItemIdentification", "ID"));
            var name = Value(Child(item, "Name"));
            var qty = Number(Value(Child(ln, "InvoicedQuantity")), "Miktar");
            var price = Child(ln, "Price");
            var baseQty = Child(price, "BaseQuantity");
            // A price per BaseQuantity other than 1 would mean PriceAmount is not a unit price, so
            // the line is rejected. A missing BaseQuantity is taken as 1.
            if (baseQty != null && Number(Value(baseQty), "Fiyat baz miktarı") != 1)
                throw new InvalidOperationException("Birim fiyat baz miktarı 1 olmayan kalem var: " + name);
            var unit = Number(Value(Child(price, "PriceAmount")), "Birim fiyat");
            if (qty <= 0 || unit < 0) throw new InvalidOperationException("Geçersiz miktar/fiyat: " + name);
            // Percent values are deduplicated as text, so "20" and "20.00" in two TaxCategory
            // elements count as two rates and the line is rejected.
            var percents = ln.Descendants().Where(x => HasName(x, "Percent") && x.Parent?.Name.LocalName == "TaxCategory").Select(x => Value(x)).Distinct().ToList();
            if (percents.Count != 1) throw new InvalidOperationException("KDV yüzdesi belirsiz: " + name);
            var p = Number(percents[0], "KDV");
            // Whole rates other than 0, 1, 10 or 20, such as 18 or 8, are rejected, as is any
            // fraction such as 0.5. "20.0" passes because it equals 20.
            if (p != Math.Truncate(p) || (p is not (0 or 1 or 10 or 20))) throw new InvalidOperationException("Desteklenmeyen KDV oranı: " + p);
            lines.Add(new DraftLine(code, name, qty, unit, (int)p));
            // The check runs after adding, so a 501st line fails the whole import instead of
            // truncating it.
            if (lines.Count > 500) throw new InvalidOperationException("500 kalem sınırı aşıldı.");
        }
        if (lines.Count == 0) throw new InvalidOperationException("Fatura kalemleri bulunamadı.");
        return new Draft(supplier, number, date, lines, "UBL-TR XML aktarıldı. Tedarikçi, ürün eşleşmeleri, miktar, KDV ve toplamları faturayla karşılaştırın. Stok henüz değişmedi.");
    }

    private static Draft ReadPdf(string file)
    {
        var text = new StringBuilder();
        // The page count is checked before any text is extracted.
        using (var pdf = PdfDocument.Open(file))
        {
            if (pdf.NumberOfPages > 30) throw new InvalidOperationException("30 sayfadan büyük PDF desteklenmiyor.");
            foreach (var page in pdf.GetPages())
                text.AppendLine(UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page));
        }
        var content = text.ToString();
        if (string.IsNullOrWhiteSpace(content))
            throw new InvalidOperationException("PDF metin içermiyor (taranmış/görsel PDF). OCR henüz uygulanmadı; XML kullanın.");
        // Conservative fallback: only unambiguous barcode + quantity + unit price + VAT rows.
        // Supplier and invoice number must be supplied by staff.
        var lines = new List<DraftLine>();
        // The last three tokens must be quantity, price and VAT. A quantity takes up to three
        // decimals after a comma ("1,250" kg) but only two after a dot, so a thousands separator
        // ("1.000") never matches and such rows are skipped. For example, "Su 12 4,50 10 %" after
        // the barcode gives qty 12, price 4.50 and VAT 10.
        var row = new Regex(@"^\s*(?<barcode>\d{8,14})\s+(?<name>.+?)\s+(?<qty>\d+(?:,\d{1,3}|\.\d{1,2})?)\s+(?<price>\d+(?:[.,]\d{1,2})?)\s+(?<vat>0|1|10|20)\s*%?\s*$", RegexOptions.CultureInvariant);
        // Splitting on '\n' leaves any '\r' at the end of a line, and Trim below removes it before
        // matching.
        foreach (var raw in content.Split('\n'))
        {
            var m = row.Match(raw.Trim());
            if (!m.Success) continue;
            // A comma becomes a dot so the invariant parse reads "4,50" as 4.50 and "1,250" as
            // 1.250.
            var q = m.Groups["qty"].Value.Replace(',', '.');
            var p = m.Groups["price"].Value.Replace(',', '.');
            if (!decimal.TryParse(q, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var qty) ||
                !decimal.TryParse(p, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var price) || qty <= 0 || price < 0) continue;
            lines.Add(new DraftLine(m.Groups["barcode"].Value, m.Groups["name"].Value, qty, price, int.Parse(m.Groups["vat"].Value, CultureInfo.InvariantCulture)));
            // Unlike ReadXml, this stops quietly at 500 lines and keeps what it has.
            if (lines.Count >= 500) break;
        }
        if (lines.Count == 0)
            throw new InvalidOperationException("PDF metni okundu fakat kesin barkod/miktar/fiyat/KDV satırları ayırt edilemedi. Yanlış stok girişini önlemek için otomatik aktarım yapılmadı. Faturanın UBL XML dosyasını kullanın veya manuel girin.");
        // Supplier and invoice number come back empty and the date comes back null, so staff must
        // fill them in.
        return new Draft("", "", null, lines, "PDF satırları tahmini adaydır; tedarikçi ve fatura numarasını elle girin. Tüm satırları ve rakamları faturayla karşılaştırmadan onaylamayın.");
    }
}

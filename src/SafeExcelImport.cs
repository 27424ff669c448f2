/*
 * Imports products or customers from the first worksheet of an .xlsx file, reading the zip package
 * directly under size, part and row limits. ReadSheet finds the header row by normalized names and
 * returns the values of each data row in header order. Preview validates each row and marks
 * duplicates against the database and earlier rows, producing a plan. Commit accepts only a plan
 * with no error rows and at least one new row, checks permissions, and backs up and verifies the
 * database. It then inserts the new rows in one transaction, re-checking duplicates.
 * CreateTemplate writes an empty workbook carrying the expected headers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace RALRANOR.Veresiye;

/// <summary>
/// One sheet row carried from Preview to Commit. Values follows header order, and the Status text
/// alone decides IsNew and which plan count the row falls into.
/// </summary>
internal sealed class ExcelImportRow
{
    internal int SheetRow { get; init; }
    internal bool IsNew => Status == "EKLENECEK";
    internal string[] Values { get; init; } = Array.Empty<string>();
    internal string Status { get; set; } = "İncelenecek";
}

internal sealed class ExcelImportPlan
{
    internal ExcelImportType Type { get; init; }
    internal List<ExcelImportRow> Rows { get; } = new();
    /// <summary>
    /// These counts are recomputed on each access; the skipped and error counts match Status by
    /// ordinal prefix.
    /// </summary>
    internal int NewCount => Rows.Count(r => r.IsNew);
    internal int SkippedCount => Rows.Count(r => r.Status.StartsWith("MÜKERRER", StringComparison.Ordinal));
    internal int ErrorCount => Rows.Count(r => r.Status.StartsWith("HATA", StringComparison.Ordinal));
}

/// <summary>Ürün veya müşteri Excel dosyasını güvenli, denetimli ve geri alınabilir şekilde içe aktarır.</summary>
internal static class SafeExcelImport
{
    /// <summary>
    /// Header positions are the indexes used everywhere else (product 0 barcode, 1 stock code, 5–8
    /// prices, quantity and VAT). ReadSheet tells the two kinds apart by header count, nine versus
    /// four.
    /// </summary>
    internal static readonly string[] ProductHeaders = { "Barkod", "StokKodu", "UrunAdi", "Kategori", "Birim", "AlisFiyati", "SatisFiyati", "StokMiktari", "KDV" };
    internal static readonly string[] CustomerHeaders = { "CariAdi", "Telefon", "Adres", "Notlar" };
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const int Limit = 5000;
    private const long FileLimit = 10L * 1024 * 1024;

    /// <summary>
    /// The header names become the workbook's columns, and the written file is validated right
    /// after it is created.
    /// </summary>
    internal static void CreateTemplate(string path, ExcelImportType type)
    {
        var table = new DataTable();
        foreach (var h in type == ExcelImportType.Products ? ProductHeaders : CustomerHeaders) table.Columns.Add(h);
        XlsxReportWriter.Write(path, table, type == ExcelImportType.Products ? "RALRANOR - ÜRÜN AKTARIM ŞABLONU" : "RALRANOR - CARİ AKTARIM ŞABLONU", DateTime.Today, DateTime.Today);
        XlsxReportWriter.ValidateWorkbook(path);
    }

    /// <summary>
    /// Uppercases with Turkish rules, folds Turkish letters to ASCII and drops everything but
    /// letters and digits. " Ürün Adı " becomes "URUNADI", and so does "UrunAdi" (its i uppercases
    /// to İ, then folds to I).
    /// </summary>
    private static string HeaderKey(string value) => new(((value ?? "").Trim().ToUpper(Tr).Replace('İ','I').Replace('Ş','S').Replace('Ü','U').Replace('Ö','O').Replace('Ç','C').Replace('Ğ','G').Replace('ı','I')).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Returns each data row's sheet row number and its values ordered like headers. It throws
    /// InvalidDataException for any rejected file.
    /// </summary>
    private static List<(int Row, string[] V)> ReadSheet(string path, string[] headers)
    {
        var info = new FileInfo(path);
        // Rejects missing or empty files and files over 10 MB.
        if (!info.Exists || info.Length == 0 || info.Length > FileLimit) throw new InvalidDataException("Excel dosyası yok, boş veya 10 MB sınırını aşıyor.");
        if (!string.Equals(info.Extension, ".xlsx", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Yalnızca .xlsx desteklenir. Excel'de Farklı Kaydet → .xlsx seçiniz.");
        using var input = File.OpenRead(path);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        // Caps the number of zip entries before any part is parsed.
        if (archive.Entries.Count > 500) throw new InvalidDataException("Excel paketi beklenenden fazla parça içeriyor.");
        // Checks the declared uncompressed size of the entry and parses it with DTDs prohibited,
        // no resolver and a character cap equal to maxBytes.
        XDocument Load(string entry, long maxBytes)
        {
            var part = archive.GetEntry(entry) ?? throw new InvalidDataException("Excel parçası eksik: " + entry);
            if (part.Length > maxBytes) throw new InvalidDataException("Excel parçası fazla büyük: " + entry);
            using var stream = part.Open();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maxBytes, IgnoreComments = true };
            using var reader = XmlReader.Create(stream, settings);
            return XDocument.Load(reader);
        }
        // A shared string's text is the concatenation of all its t elements, so rich-text runs are
        // joined.
        var strings = new List<string>();
        if (archive.GetEntry("xl/sharedStrings.xml") != null)
            foreach (var si in Load("xl/sharedStrings.xml", 8_000_000).Descendants(X + "si"))
                strings.Add(string.Concat(si.Descendants(X + "t").Select(e => e.Value)));
        // Only sheet1.xml is read, whatever the workbook's sheet names are.
        var doc = Load("xl/worksheets/sheet1.xml", 16_000_000);
        // For each row it keeps the values by 1-based column and the set of columns whose cell was
        // stored as a number.
        var rows = new List<(int Row, SortedDictionary<int, string> Values, HashSet<int> Text)>();
        foreach (var rowNode in doc.Descendants(X + "sheetData").Elements(X + "row"))
        {
            // Checked before adding, so 5026 non-empty rows can be held. The exception comes when
            // another row element follows, which leaves room for the header and rows above it.
            if (rows.Count > Limit + 25) throw new InvalidDataException("Bir dosyada en fazla 5000 veri satırı aktarılabilir.");
            // A row without an r attribute falls back to the count of rows kept so far plus one.
            var rowIndex = int.TryParse((string?)rowNode.Attribute("r"), out var parsedRow) ? parsedRow : rows.Count + 1;
            var values = new SortedDictionary<int, string>();
            var text = new HashSet<int>();
            foreach (var cell in rowNode.Elements(X + "c"))
            {
                var r = (string?)cell.Attribute("r") ?? "";
                int col = 0;
                // Column letters become a 1-based index, so "B7" gives 2 and "AA3" gives
                // 1*26+1=27; checked arithmetic and the 128 cap stop runaway references.
                foreach (var ch in r.TakeWhile(char.IsLetter)) { col = checked(col * 26 + char.ToUpperInvariant(ch) - 'A' + 1); if (col > 128) throw new InvalidDataException("128 sütundan fazlası desteklenmez."); }
                // Cells whose reference has no leading letters are ignored.
                if (col < 1) continue;
                if (cell.Element(X + "f") != null) throw new InvalidDataException($"Satır {rowIndex}: formüllü hücre kabul edilmiyor. Değerleri yapıştırın.");
                var type = (string?)cell.Attribute("t") ?? "";
                var raw = type == "inlineStr" ? string.Concat(cell.Descendants(X + "is").Descendants(X + "t").Select(t => t.Value)) : cell.Element(X + "v")?.Value ?? "";
                if (type == "s")
                {
                    if (!int.TryParse(raw, out var idx) || idx < 0 || idx >= strings.Count) throw new InvalidDataException($"Satır {rowIndex}: geçersiz Excel metin dizini.");
                    raw = strings[idx];
                }
                values[col] = raw.Trim();
                // Numeric cells (no type or "n") are recorded so that code and phone columns
                // stored as numbers can be rejected below.
                if ((type == "" || type == "n") && raw.Trim().Length > 0) text.Add(col);
            }
            if (values.Count == 0) continue;
            // Rows with no cells or only blank values are not kept.
            if (!values.Values.Any(v => !string.IsNullOrWhiteSpace(v))) continue;
            rows.Add((rowIndex, values, text));
        }
        var expected = headers.Select(HeaderKey).ToArray();
        int headerIndex = -1;
        Dictionary<int, int>? map = null;
        // Searches the first 30 kept rows. A row matches only if every expected header appears;
        // the first column with a given header wins and extra columns are ignored.
        for (int i = 0; i < Math.Min(rows.Count, 30); i++)
        {
            var candidate = new Dictionary<int, int>();
            foreach (var v in rows[i].Values)
            {
                var idx = Array.IndexOf(expected, HeaderKey(v.Value));
                if (idx >= 0 && !candidate.ContainsKey(idx)) candidate[idx] = v.Key;
            }
            if (candidate.Count == expected.Length) { headerIndex = i; map = candidate; break; }
        }
        if (headerIndex < 0 || map == null) throw new InvalidDataException("Sütun başlıkları beklenen şablonla eşleşmedi. Önce Şablon Oluştur kullanın.");
        var result = new List<(int Row, string[] V)>();
        foreach (var data in rows.Skip(headerIndex + 1))
        {
            // Products check columns 0 and 1 (barcode, stock code), customers column 1 (phone). A
            // single numeric cell in them throws for the whole file, not just that row.
            foreach (int textCol in headers.Length == ProductHeaders.Length ? new[] { 0,1 } : new[] { 1 }.AsEnumerable())
                if (data.Text.Contains(map[textCol])) throw new InvalidDataException($"Satır {data.Row}: {headers[textCol]} sütunu metin biçiminde olmalı; Excel baştaki sıfırları silebilir.");
            // Headers whose column has no cell in this row yield "".
            var vals = Enumerable.Range(0, headers.Length).Select(n => data.Values.GetValueOrDefault(map[n]) ?? "").ToArray();
            if (vals.All(string.IsNullOrWhiteSpace)) continue;
            // The 5000 cap counts only non-blank data rows, so the 5001st throws.
            if (result.Count >= Limit) throw new InvalidDataException("En fazla 5000 kayıt aktarılabilir.");
            result.Add((data.Row, vals));
        }
        return result;
    }

    /// <summary>
    /// A blank optional value is 0, while a blank mandatory one fails parsing and throws. A comma
    /// switches to Turkish parsing, so "1.234,50" gives 1234.50; without one "12.5" is read
    /// invariantly as 12.5.
    /// </summary>
    private static decimal Number(string raw, string label, bool mandatory)
    {
        if (string.IsNullOrWhiteSpace(raw) && !mandatory) return 0;
        raw = raw.Trim().Replace("₺", "");
        var culture = raw.Contains(',') ? Tr : CultureInfo.InvariantCulture;
        if (!decimal.TryParse(raw, NumberStyles.Number, culture, out var value) || value < 0 || value > 100_000_000) throw new InvalidDataException(label + " geçersiz (0 ile 100.000.000 arasında olmalı).");
        return value;
    }
    /// <summary>
    /// The value times 100 must be whole: "12,5" gives 1250, while "12.345" gives 1234.5 and is
    /// rejected.
    /// </summary>
    private static long Cents(string raw, string label, bool mandatory=false) { var x = Number(raw,label,mandatory)*100m; if (x != decimal.Truncate(x)) throw new InvalidDataException(label+" en fazla 2 ondalık basamak içerebilir."); return (long)x; }
    /// <summary>
    /// Same idea in thousandths: "2,5" gives 2500 and "0.0005" is rejected.
    /// </summary>
    private static long Milli(string raw) { var x = Number(raw,"Stok miktarı",false)*1000m; if (x != decimal.Truncate(x)) throw new InvalidDataException("Stok miktarı en fazla 3 ondalık basamak içerebilir."); return (long)x; }

    /// <summary>
    /// Throws on the first problem found. The parsed numbers are discarded; Commit parses them
    /// again.
    /// </summary>
    private static string CheckRow(ExcelImportType type, string[] row)
    {
        if (type == ExcelImportType.Products)
        {
            if (string.IsNullOrWhiteSpace(row[0]) || row[0].Length > 120) throw new InvalidDataException("Barkod zorunlu, en fazla 120 karakter.");
            if (row[1].Length > 100) throw new InvalidDataException("Stok kodu çok uzun.");
            if (string.IsNullOrWhiteSpace(row[2]) || row[2].Length > 200) throw new InvalidDataException("Ürün adı zorunlu, en fazla 200 karakter.");
            if (row[3].Length > 100 || row[4].Length > 30) throw new InvalidDataException("Kategori veya birim çok uzun.");
            Cents(row[5], "Alış fiyatı"); Cents(row[6], "Satış fiyatı", true); Milli(row[7]);
            // Compared as exact strings (already trimmed), so "20.0" is rejected and an empty VAT
            // is allowed.
            if (row[8].Length > 0 && row[8] is not ("0"or"1"or"10"or"20")) throw new InvalidDataException("KDV yalnızca 0, 1, 10 veya 20 olabilir.");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(row[0]) || row[0].Length > 200) throw new InvalidDataException("Cari adı zorunlu, en fazla 200 karakter.");
            if (row[1].Length > 50 || row[2].Length > 500 || row[3].Length > 1000) throw new InvalidDataException("Telefon, adres veya notlar çok uzun.");
        }
        return "EKLENECEK";
    }
    /// <summary>
    /// Trimmed name uppercased with Turkish rules plus only the digits of the phone: "Ayşe",
    /// "(0212) 555" gives "AYŞE|0212555".
    /// </summary>
    private static string CustomerKey(string name,string phone)=>name.Trim().ToUpper(Tr)+"|"+new string(phone.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Loads existing keys first. Each row is then validated and added to the same sets, so a later
    /// repeat within the file is marked as a duplicate, just like a clash with the database.
    /// </summary>
    internal static ExcelImportPlan Preview(string path, ExcelImportType type)
    {
        var headers = type == ExcelImportType.Products ? ProductHeaders : CustomerHeaders;
        var raw = ReadSheet(path, headers);
        var plan = new ExcelImportPlan { Type = type };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSku = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var conn = Db.Open()) using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = type == ExcelImportType.Products ? "SELECT barkod,kod FROM urunler" : "SELECT ad,telefon FROM cariler";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read()) if (type == ExcelImportType.Products) { seen.Add(rdr.GetString(0).Trim()); var sku=rdr.GetString(1).Trim(); if(sku.Length>0) seenSku.Add(sku); } else seen.Add(CustomerKey(rdr.GetString(0),rdr.GetString(1)));
        }
        foreach (var item in raw)
        {
            var p = new ExcelImportRow { SheetRow = item.Row, Values = item.V };
            try {
                p.Status = CheckRow(type, p.Values);
                if (type == ExcelImportType.Products) {
                    var barcode = p.Values[0].Trim();
                    var sku = p.Values[1].Trim();
                    if (!seen.Add(barcode)) p.Status = "MÜKERRER: barkod";
                    // Both checks run, so when barcode and stock code both clash, the stock-code
                    // status overwrites the barcode one.
                    if (sku.Length>0 && !seenSku.Add(sku)) p.Status="MÜKERRER: stok kodu";
                } else if (!seen.Add(CustomerKey(p.Values[0],p.Values[1]))) p.Status = "MÜKERRER: cari/telefon";
            } catch(Exception ex) when (ex is InvalidDataException or OverflowException) { p.Status = "HATA: " + ex.Message; }
            plan.Rows.Add(p);
        }
        return plan;
    }

    /// <summary>
    /// Returns the number of rows inserted and the path of the backup taken beforehand.
    /// </summary>
    internal static (int Count, string Backup) Commit(ExcelImportPlan plan)
    {
        // Duplicate rows do not block the import; they are simply not inserted.
        if (plan.ErrorCount > 0 || plan.NewCount < 1) throw new InvalidOperationException("Aktarılabilir kayıt yok veya hatalı satır var.");
        // Since && binds tighter than ||, each type clause pairs its type with its own permission,
        // on top of the admin and EXPORT requirements.
        if (!AuthService.IsAdmin || !AuthService.Can("EXPORT") || plan.Type == ExcelImportType.Products && !AuthService.Can("PRODUCT_EDIT") || plan.Type == ExcelImportType.Customers && !AuthService.Can("COLLECTION"))
            throw new UnauthorizedAccessException("Toplu aktarım yalnızca yetkili yönetici tarafından yapılabilir.");
        Directory.CreateDirectory(DataLocations.BackupDir);
        // A millisecond timestamp plus a GUID keeps backup names unique.
        var backup = Path.Combine(DataLocations.BackupDir, "ExcelAktarimOncesi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N") + ".db");
        // The backup is made and verified before the transaction opens; if either step throws,
        // nothing has been written.
        Db.Backup(backup);
        Db.VerifyBackup(backup);
        using var conn = Db.Open();
        using var tr = conn.BeginTransaction();
        // Existing keys are reread inside the transaction, because the data may have changed since
        // Preview. Any collision throws and the transaction is disposed without commit.
        var exactNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var existingSkus=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var existingCustomers=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using(var scan=conn.CreateCommand()){scan.Transaction=tr; scan.CommandText=plan.Type==ExcelImportType.Products?"SELECT barkod,kod FROM urunler":"SELECT ad,telefon FROM cariler"; using var sr=scan.ExecuteReader(); while(sr.Read()) if(plan.Type==ExcelImportType.Products) { exactNames.Add(sr.GetString(0).Trim()); var k=sr.GetString(1).Trim(); if(k.Length>0) existingSkus.Add(k); } else existingCustomers.Add(CustomerKey(sr.GetString(0),sr.GetString(1)));}
        int count=0;
        foreach (var row in plan.Rows.Where(r => r.IsNew)) {
            var v=row.Values;
            if(plan.Type==ExcelImportType.Products) { if(!exactNames.Add(v[0].Trim()) || v[1].Trim().Length>0 && !existingSkus.Add(v[1].Trim())) throw new InvalidOperationException("Aktarım sırasında mükerrer barkod/stok kodu tespit edildi; bütün işlem geri alındı."); } else if(!existingCustomers.Add(CustomerKey(v[0],v[1]))) throw new InvalidOperationException("Aktarım sırasında mükerrer cari tespit edildi; bütün işlem geri alındı.");
            using var cmd = conn.CreateCommand(); cmd.Transaction=tr;
            if(plan.Type==ExcelImportType.Products){
                cmd.CommandText="INSERT INTO urunler(barkod,kod,ad,kategori,birim,alis_kurus,satis_kurus,stok_milli,plu,aktif,kdv_yuzde)\nVALUES(@barcode,@sku,@name,@category,@unit,@buy,@sale,@qty,0,1,@vat)";
                // Product names are stored uppercased with Turkish rules, and the unit defaults to
                // "Adet".
                cmd.Parameters.AddWithValue("@barcode",v[0].Trim()); cmd.Parameters.AddWithValue("@sku",v[1].Trim()); cmd.Parameters.AddWithValue("@name",v[2].Trim().ToUpper(new CultureInfo("tr-TR"))); cmd.Parameters.AddWithValue("@category",v[3].Trim()); cmd.Parameters.AddWithValue("@unit",string.IsNullOrWhiteSpace(v[4])?"Adet":v[4].Trim());
                cmd.Parameters.AddWithValue("@buy",Cents(v[5],"Alış fiyatı")); cmd.Parameters.AddWithValue("@sale",Cents(v[6],"Satış fiyatı",true)); var qty=Milli(v[7]); cmd.Parameters.AddWithValue("@qty",qty);
                // An empty VAT is stored as NULL; int.Parse only sees values CheckRow limited to
                // 0, 1, 10 or 20.
                cmd.Parameters.AddWithValue("@vat",string.IsNullOrWhiteSpace(v[8])?DBNull.Value:int.Parse(v[8],CultureInfo.InvariantCulture)); cmd.ExecuteNonQuery();
                // OR IGNORE lets an existing category name pass without error.
                if(v[3].Trim().Length>0){using var cc=conn.CreateCommand();cc.Transaction=tr;cc.CommandText="INSERT OR IGNORE INTO stok_kategorileri(ad) VALUES(@cat)";cc.Parameters.AddWithValue("@cat",v[3].Trim());cc.ExecuteNonQuery();}
                // A positive opening stock also gets a GIRIS movement. The product id is found by
                // barcode, which the set check keeps unique for this run.
                if(qty>0){using var mv=conn.CreateCommand();mv.Transaction=tr;mv.CommandText="INSERT INTO stok_hareketleri(urun_id,miktar_milli,tur,aciklama) VALUES((SELECT id FROM urunler WHERE barkod=@b),@qty,'GIRIS','Excel ilk stok aktarımı')";mv.Parameters.AddWithValue("@b",v[0].Trim());mv.Parameters.AddWithValue("@qty",qty);mv.ExecuteNonQuery();}
            } else {
                cmd.CommandText="INSERT INTO cariler(ad,telefon,adres,notlar) VALUES(@ad,@tel,@adres,@not)";
                cmd.Parameters.AddWithValue("@ad",v[0].Trim().ToUpper(new CultureInfo("tr-TR"))); cmd.Parameters.AddWithValue("@tel",v[1].Trim()); cmd.Parameters.AddWithValue("@adres",v[2].Trim()); cmd.Parameters.AddWithValue("@not",v[3].Trim()); cmd.ExecuteNonQuery();
            }
            count++;
        }
        // Commits only after every new row has been inserted, so the import is all or nothing.
        tr.Commit(); return (count, backup);
    }
}

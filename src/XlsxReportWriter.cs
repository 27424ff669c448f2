/*
 * Builds a minimal .xlsx package by hand and writes it as entries of a zip archive. The package
 * holds one sheet with a title row, a period row, a styled header row and the table's rows, plus
 * the content-types, relationships, workbook and styles parts the sheet needs. Write builds the
 * XML parts in the same order as Parts, and ValidateWorkbook reads back that same list.
 * CariDebtXlsx runs Write and then ValidateWorkbook, so a written file that cannot be read back
 * throws.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace RALRANOR.Veresiye;

/// <summary>Tabloyu başlık, dönem ve sütun başlıklarıyla gerçek bir .xlsx çalışma kitabına yazar; SafeExcelImport aynı biçimi geri okur.</summary>
internal static class XlsxReportWriter
{
    /// <summary>
    /// X is the SpreadsheetML namespace and R is the officeDocument relationships namespace used
    /// for the sheet's r:id. P is the package relationships namespace and T is the content-types
    /// namespace.
    /// </summary>
    private static readonly XNamespace X = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", P = "http://schemas.openxmlformats.org/package/2006/relationships", T = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// These are the entry names of the package. Entry i here is paired by position with docs[i] in
    /// Write, so the two orders must stay the same.
    /// </summary>
    private static readonly string[] Parts = { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels", "xl/styles.xml", "xl/worksheets/sheet1.xml" };

    /// <summary>
    /// Turns a zero-based column index into letters in bijective base 26. For example, 0 gives A
    /// and 25 gives Z. For 26, n becomes 27, the last letter comes out as A, then n is 1, giving A
    /// again, so the result is AA.
    /// </summary>
    private static string Col(int n) { string s = ""; for (n++; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s; return s; }

    /// <summary>Metin hücreleri inlineStr (baştaki sıfırlar korunur), sayısal sütunlar sayı olarak yazılır. Stil 1 başlık, stil 2 renkli sütun başlığıdır.</summary>
    private static XElement Cell(int col, int row, object? value, int style)
    {
        // The r attribute is the cell reference. For example, column 1 in row 5 gives B5.
        var c = new XElement(X + "c", new XAttribute("r", Col(col) + row));
        if (style > 0) c.Add(new XAttribute("s", style));
        // Numbers are written in the invariant culture, so the decimal separator is always a dot.
        // Everything else becomes inline text formatted with tr-TR, including dates and bools, and
        // null or DBNull gives an empty string.
        if (value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal) c.Add(new XElement(X + "v", Convert.ToString(value, CultureInfo.InvariantCulture)));
        else c.Add(new XAttribute("t", "inlineStr"), new XElement(X + "is", new XElement(X + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.GetCultureInfo("tr-TR")))));
        return c;
    }

    internal static void Write(string path, DataTable table, string title, DateTime start, DateTime end)
    {
        // The title goes in row 1, the period and creation time in row 2, row 3 is left empty, and
        // the column headers go in row 4 with style 2.
        var rows = new List<XElement>
        {
            new(X + "row", new XAttribute("r", 1), Cell(0, 1, title, 1)),
            new(X + "row", new XAttribute("r", 2), Cell(0, 2, $"Dönem: {start:dd.MM.yyyy} - {end:dd.MM.yyyy}    Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}", 0)),
            new(X + "row", new XAttribute("r", 4), table.Columns.Cast<DataColumn>().Select((c, i) => Cell(i, 4, c.ColumnName, 2)))
        };
        // Data row i goes to sheet row i + 5, right under the headers. Each cell takes its column
        // letter from the table's column index n.
        for (int i = 0; i < table.Rows.Count; i++) rows.Add(new XElement(X + "row", new XAttribute("r", i + 5), table.Columns.Cast<DataColumn>().Select((c, n) => Cell(n, i + 5, table.Rows[i][c], 0))));
        // These parts are in the same order as Parts: content types, package relationships,
        // workbook, workbook relationships, styles, then the sheet. In styles, cellXfs entry 1 is
        // the bold larger title font, and entry 2 is the bold white font on the solid fill. The
        // cols element is left out for a table with no columns, since its range would run from 1
        // to 0.
        var docs = new XDocument[]
        {
            new(new XElement(T + "Types", new XElement(T + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")), new XElement(T + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(T + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                new XElement(T + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
                new XElement(T + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))),
            new(new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))),
            new(new XElement(X + "workbook", new XAttribute(XNamespace.Xmlns + "r", R), new XElement(X + "sheets", new XElement(X + "sheet", new XAttribute("name", "Rapor"), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1"))))),
            new(new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml")),
                new XElement(P + "Relationship", new XAttribute("Id", "rId2"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"), new XAttribute("Target", "styles.xml")))),
            XDocument.Parse("<styleSheet xmlns=\"" + X + "\"><fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"14\"/><color rgb=\"FF102F5A\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><color rgb=\"FFFFFFFF\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill><fill><patternFill patternType=\"solid\"><fgColor rgb=\"FF1266E8\"/></patternFill></fill></fills><borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs>"
                + "<cellXfs count=\"3\"><xf/><xf fontId=\"1\" applyFont=\"1\"/><xf fontId=\"2\" fillId=\"2\" applyFont=\"1\" applyFill=\"1\"/></cellXfs></styleSheet>"),
            new(new XElement(X + "worksheet", table.Columns.Count == 0 ? null : new XElement(X + "cols", new XElement(X + "col", new XAttribute("min", 1), new XAttribute("max", table.Columns.Count), new XAttribute("width", 20), new XAttribute("customWidth", 1))), new XElement(X + "sheetData", rows)))
        };
        // FileMode.Create replaces any existing file at the path.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        // Each entry stream is disposed before the next entry is created, because a ZipArchive in
        // Create mode allows only one open entry at a time. Formatting is disabled, so no
        // whitespace is added to the XML.
        for (int i = 0; i < Parts.Length; i++) { using var s = zip.CreateEntry(Parts[i]).Open(); docs[i].Save(s, SaveOptions.DisableFormatting); }
    }

    /// <summary>Dosyayı yeniden açar; gerekli parçalardan biri yoksa veya XML okunamıyorsa hata verir.</summary>
    internal static void ValidateWorkbook(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Every part must exist and parse as XML. A missing entry throws with its name.
        foreach (var part in Parts) { var e = zip.GetEntry(part) ?? throw new InvalidDataException("Excel dosyası eksik: " + part); using var s = e.Open(); XDocument.Load(s); }
        // The sheet entry must exist here, because the loop above would already have thrown if it
        // were missing.
        using var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")!.Open();
        // Parsing alone is not enough: the sheet's root must also contain sheetData.
        if (XDocument.Load(sheet).Root?.Element(X + "sheetData") == null) throw new InvalidDataException("Excel çalışma sayfası okunamadı.");
    }
}

/// <summary>Cari borç raporunu firma adı başlığıyla renkli .xlsx olarak yazar ve doğrular.</summary>
internal static class CariDebtXlsx
{
    internal static void Write(string path, DataTable records, string company, DateTime start, DateTime end)
    {
        XlsxReportWriter.Write(path, records, company + " - CARİ BORÇ / EKSTRE RAPORU", start, end);
        // The check reopens the file just written, so a bad write throws here after the file
        // already exists on disk.
        XlsxReportWriter.ValidateWorkbook(path);
    }
}

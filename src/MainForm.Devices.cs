/*
 * Exports or prints device tables through the report helpers, with today as both period ends.
 */
using System.Data;
namespace RALRANOR.Veresiye;
public sealed partial class MainForm
{
    void ExportDevice(DataTable rows, string title) => ExportReportXlsx(rows, title, DateTime.Today, DateTime.Today);
    void PrintDevice(DataTable rows, string title) => PrintReport(rows, title, DateTime.Today, DateTime.Today);
}

namespace RALRANOR.Veresiye.Reports
{
    /// <summary>Looks up the screen texts by key in the ReportTexts resource table; an unknown key shows as itself.</summary>
    sealed class I18n
    {
        static readonly System.Resources.ResourceManager Texts = new("RALRANOR.Veresiye.Resources.ReportTexts", typeof(I18n).Assembly);
        internal string T(string key) => Texts.GetString(key, System.Globalization.CultureInfo.InvariantCulture) ?? key;
    }
}
// MainForm.RetailReports.cs imports these namespaces; no type of them is written yet.
namespace RALRANOR.Veresiye.Doors { }
namespace RALRANOR.Veresiye.Licensing { }

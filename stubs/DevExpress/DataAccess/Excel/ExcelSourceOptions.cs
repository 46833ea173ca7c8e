// Stand-in for DevExpress.DataAccess.Excel.ExcelSourceOptions (DevExpress Data Access, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DataAccess.Excel;

public class ExcelSourceOptions
{
    public ExcelSourceOptions() { }
    public ExcelSourceOptions(ExcelWorksheetSettings importSettings) { ImportSettings = importSettings; }
    public ExcelWorksheetSettings ImportSettings { get; set; }
    public bool UseFirstRowAsHeader { get; set; } = true;
    public bool SkipEmptyRows { get; set; } = true;
    /// <summary>
    /// Omits SkipEmptyRows, which the library's saved options record alongside UseFirstRowAsHeader.
    /// </summary>
    internal XElement SourceOptionsElement() => new XElement("SourceOptions", new XAttribute("UseFirstRowAsHeader", UseFirstRowAsHeader),
        ImportSettings == null ? null : new XElement("ImportSettings", new XAttribute("WorksheetName", ImportSettings.WorksheetName ?? ""), new XAttribute("CellRange", ImportSettings.CellRange ?? "")));
}

// Stand-in for DevExpress.DataAccess.Excel.ExcelWorksheetSettings (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Excel;

public class ExcelWorksheetSettings
{
    public ExcelWorksheetSettings() { }
    public ExcelWorksheetSettings(string worksheetName) { WorksheetName = worksheetName; }
    public ExcelWorksheetSettings(string worksheetName, string cellRange) { WorksheetName = worksheetName; CellRange = cellRange; }
    public string WorksheetName { get; set; }
    public string CellRange { get; set; }
}

// Stand-in for DevExpress.DashboardCommon.DashboardExcelDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Data;
using System.Xml.Linq;
using DevExpress.DataAccess.Excel;
using ExcelDataReader;

namespace DevExpress.DashboardCommon;

public class DashboardExcelDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardExcelDataSource() { }
    public DashboardExcelDataSource(string name) { Name = name; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public string FileName { get; set; }
    public ExcelSourceOptions SourceOptions { get; set; }
    public ExcelDocumentFormat StreamDocumentFormat { get; set; }
    public Stream Stream { get; set; }
    // The rows Fill read: the named sheet (the first when none is named), through the served ExcelDataReader.
    internal DataTable Data { get; private set; }
    public void Fill()
    {
        var options = SourceOptions ?? new ExcelSourceOptions();
        using var file = Stream == null ? File.OpenRead(FileName) : null;
        using var reader = ExcelReaderFactory.CreateReader(Stream ?? file);
        var sheets = reader.AsDataSet(new ExcelDataSetConfiguration { ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = options.UseFirstRowAsHeader } });
        string sheet = options.ImportSettings?.WorksheetName;
        // The worksheet's CellRange is ignored here, so the whole sheet is read. DevExpress limits
        // the import to that range.
        Data = string.IsNullOrEmpty(sheet) ? sheets.Tables[0] : sheets.Tables[sheet] ?? throw new ArgumentException("The workbook has no sheet named '" + sheet + "'.");
        if (options.SkipEmptyRows)
            foreach (var row in Data.Rows.Cast<DataRow>().Where(r => r.ItemArray.All(v => v is DBNull)).ToList()) Data.Rows.Remove(row);
    }
    public XElement SaveToXml() => new XElement("ExcelDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""), new XAttribute("FileName", FileName ?? ""),
        SourceOptions?.SourceOptionsElement());
    public void LoadFromXml(XElement element)
    {
        Name = (string)element.Attribute("Name") ?? Name;
        ComponentName = (string)element.Attribute("ComponentName") ?? ComponentName;
        FileName = (string)element.Attribute("FileName") ?? (string)element.Element("FileName") ?? FileName;
        if (element.Element("SourceOptions")?.Element("ImportSettings") is XElement sheet)
            SourceOptions = new ExcelSourceOptions(new ExcelWorksheetSettings((string)sheet.Attribute("WorksheetName"), (string)sheet.Attribute("CellRange")));
    }
}

// Stand-in for DevExpress.DashboardCommon.DashboardExcelDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;
using DevExpress.DataAccess.Excel;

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
    public void Fill() { }
    public XElement SaveToXml() => new XElement("ExcelDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""), new XAttribute("FileName", FileName ?? ""),
        SourceOptions?.SourceOptionsElement());
    public void LoadFromXml(XElement element)
    {
        Name = (string)element.Attribute("Name") ?? Name;
        ComponentName = (string)element.Attribute("ComponentName") ?? ComponentName;
        FileName = (string)element.Attribute("FileName") ?? (string)element.Element("FileName") ?? FileName;
    }
}

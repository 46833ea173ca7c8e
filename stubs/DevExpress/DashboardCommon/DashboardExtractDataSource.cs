// Stand-in for DevExpress.DashboardCommon.DashboardExtractDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardExtractDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardExtractDataSource() { }
    public DashboardExtractDataSource(string name) { Name = name; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public string FileName { get; set; }
    public string ConnectionName { get; set; }
    public ExtractSourceOptions ExtractSourceOptions { get; } = new ExtractSourceOptions();
    public void UpdateExtractFile()
    {
        if (string.IsNullOrEmpty(FileName)) return;
        var dir = Path.GetDirectoryName(FileName);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(FileName, "DevExpress stand-in extract placeholder for " + Name);
    }
    public static Task UpdateFile(DashboardExtractDataSource extractDataSource, Action<string, ExtractUpdateResult> onFileUpdated, Action<string, ExtractUpdateResult> onDataSourceUpdated)
    {
        extractDataSource.UpdateExtractFile();
        var result = new ExtractUpdateResult();
        onFileUpdated?.Invoke(extractDataSource.FileName, result);
        onDataSourceUpdated?.Invoke(extractDataSource.FileName, result);
        return Task.CompletedTask;
    }
    public XElement SaveToXml() => new XElement("ExtractFileDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""),
        new XElement("FileName", FileName ?? ""), ConnectionName == null ? null : new XAttribute("ConnectionName", ConnectionName));
    public void LoadFromXml(XElement element)
    {
        Name = (string)element.Attribute("Name") ?? Name;
        ComponentName = (string)element.Attribute("ComponentName") ?? ComponentName;
        ConnectionName = (string)element.Attribute("ConnectionName") ?? ConnectionName;
        FileName = (string)element.Element("FileName") ?? (string)element.Attribute("FileName") ?? FileName;
    }
}

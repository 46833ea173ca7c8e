// Stand-in for DevExpress.DashboardCommon.DashboardObjectDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardObjectDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardObjectDataSource() { }
    public DashboardObjectDataSource(string name) { Name = name; }
    public DashboardObjectDataSource(object dataSource) { DataSource = dataSource; }
    public DashboardObjectDataSource(string name, object dataSource) { Name = name; DataSource = dataSource; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public object DataSource { get; set; }
    public string DataMember { get; set; }
    public object DataSchema { get; set; }
    public XElement SaveToXml() => new XElement("ObjectDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""), DataMember == null ? null : new XElement("DataMember", DataMember));
    public void LoadFromXml(XElement element)
    {
        Name = (string)element.Attribute("Name") ?? Name;
        ComponentName = (string)element.Attribute("ComponentName") ?? ComponentName;
        DataMember = (string)element.Element("DataMember") ?? DataMember;
    }
}

// Stand-in for DevExpress.DashboardCommon.DashboardFederationDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardFederationDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardFederationDataSource() { }
    public DashboardFederationDataSource(string name) { Name = name; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public List<DevExpress.DataAccess.DataFederation.QueryNode> Queries { get; } = new List<DevExpress.DataAccess.DataFederation.QueryNode>();
    public XElement SaveToXml() => new XElement("FederationDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""),
        new XElement("Queries", Queries.Select(q => q.ToXml())));
}

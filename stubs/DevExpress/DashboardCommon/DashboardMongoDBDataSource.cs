// Stand-in for DevExpress.DashboardCommon.DashboardMongoDBDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.MongoDB;

namespace DevExpress.DashboardCommon;

public class DashboardMongoDBDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardMongoDBDataSource() { }
    public DashboardMongoDBDataSource(string name, string componentName) { Name = name; ComponentName = componentName; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public MongoDBConnectionParameters ConnectionParameters { get; set; }
    public List<MongoDBQuery> Queries { get; } = new List<MongoDBQuery>();
    public XElement SaveToXml() => new XElement("MongoDBDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""),
        new XElement("Queries", Queries.Select(q => new XElement("Query", new XAttribute("DatabaseName", q.DatabaseName ?? ""), new XAttribute("CollectionName", q.CollectionName ?? "")))));
}

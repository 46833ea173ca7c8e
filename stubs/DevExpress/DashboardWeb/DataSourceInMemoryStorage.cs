// Stand-in for DevExpress.DashboardWeb.DataSourceInMemoryStorage (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardWeb;

public class DataSourceInMemoryStorage
{
    readonly Dictionary<string, XElement> dataSources = new Dictionary<string, XElement>();
    public void RegisterDataSource(string dataSourceID, XElement dataSourceXml) => dataSources[dataSourceID] = dataSourceXml;
    public XElement GetDataSourceXml(string dataSourceID) => dataSources.TryGetValue(dataSourceID, out var e) ? e : null;
    public IEnumerable<string> GetDataSourcesID() => dataSources.Keys.ToList();
}

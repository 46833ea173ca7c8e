// Stand-in for DevExpress.DashboardCommon.DashboardSqlDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DashboardCommon;

/// <summary>
/// Saves ComponentName as an XML attribute and reads it back; a missing attribute keeps the current
/// name.
/// </summary>
public class DashboardSqlDataSource : DevExpress.DataAccess.Sql.SqlDataSource, IDashboardDataSource
{
    public DashboardSqlDataSource() { }
    public DashboardSqlDataSource(string name) { Name = name; }
    public DashboardSqlDataSource(string name, string connectionName) : base(connectionName) { Name = name; }
    public DashboardSqlDataSource(string name, DataConnectionParametersBase connectionParameters) : base(connectionParameters) { Name = name; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public DataProcessingMode DataProcessingMode { get; set; } = DataProcessingMode.Server;
    public new XElement SaveToXml()
    {
        var e = base.SaveToXml();
        if (ComponentName != null) e.Add(new XAttribute("ComponentName", ComponentName));
        return e;
    }
    public new void LoadFromXml(XElement element)
    {
        base.LoadFromXml(element);
        ComponentName = (string)element?.Attribute("ComponentName") ?? ComponentName;
    }
}

// Stand-in for DevExpress.DashboardCommon.ExtractSourceOptions (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ExtractSourceOptions
{
    public IDashboardDataSource DataSource { get; set; }
    public string DataMember { get; set; }
    public string[] DataFields { get; set; }
    public List<DashboardParameter> Parameters { get; } = new List<DashboardParameter>();
}

// Stand-in for DevExpress.DashboardWeb.CustomParametersWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardWeb;

public class CustomParametersWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public List<DashboardParameter> Parameters { get; set; } = new List<DashboardParameter>();
}

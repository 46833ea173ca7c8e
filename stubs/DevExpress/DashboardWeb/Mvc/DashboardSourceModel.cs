// Stand-in for DevExpress.DashboardWeb.Mvc.DashboardSourceModel (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb.Mvc;

/// <summary>The model a dashboard view binds its viewer to: the dashboard it opens.</summary>
public class DashboardSourceModel
{
    public string DashboardId { get; set; }
}

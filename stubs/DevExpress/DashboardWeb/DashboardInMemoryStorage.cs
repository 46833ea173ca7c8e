// Stand-in for DevExpress.DashboardWeb.DashboardInMemoryStorage (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardWeb;

/// <summary>
/// Dashboards are copied on load and save; an unknown ID loads as null.
/// </summary>
public class DashboardInMemoryStorage : DashboardStorageBase
{
    readonly Dictionary<string, XDocument> dashboards = new Dictionary<string, XDocument>();
    public void RegisterDashboard(string dashboardID, XDocument dashboard) => dashboards[dashboardID] = dashboard;
    protected override XDocument LoadDashboard(string dashboardID) => dashboards.TryGetValue(dashboardID, out var d) ? new XDocument(d) : null;
    protected override void SaveDashboard(string dashboardID, XDocument dashboard, bool createNew) => dashboards[dashboardID] = new XDocument(dashboard);
    protected override IEnumerable<string> GetAvailableDashboardsID() => dashboards.Keys.ToList();
}

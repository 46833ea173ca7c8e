// Stand-in for DevExpress.DashboardWeb.DashboardStorageBase (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardWeb;

public abstract class DashboardStorageBase : IEditableDashboardStorage
{
    protected virtual XDocument LoadDashboard(string dashboardID) => null;
    protected virtual void SaveDashboard(string dashboardID, XDocument dashboard, bool createNew) { }
    protected virtual bool IsDashboardIdValid(string newDashboardId, IEnumerable<string> availableDashboardIds) => !availableDashboardIds.Contains(newDashboardId);
    protected virtual IEnumerable<string> GetAvailableDashboardsID() => Enumerable.Empty<string>();

    XDocument IEditableDashboardStorage.LoadDashboard(string dashboardID) => LoadDashboard(dashboardID);
    void IEditableDashboardStorage.SaveDashboard(string dashboardID, XDocument dashboard) => SaveDashboard(dashboardID, dashboard, false);
    IEnumerable<string> IEditableDashboardStorage.GetDashboardIds() => GetAvailableDashboardsID();
    string IEditableDashboardStorage.AddDashboard(XDocument dashboard, string dashboardName)
    {
        var ids = (GetAvailableDashboardsID() ?? Enumerable.Empty<string>()).ToList();
        string baseId = string.IsNullOrWhiteSpace(dashboardName) ? "dashboard" : dashboardName;
        string id = baseId;
        for (int i = 1; !IsDashboardIdValid(id, ids); i++) id = baseId + i;
        SaveDashboard(id, dashboard, true);
        return id;
    }
}

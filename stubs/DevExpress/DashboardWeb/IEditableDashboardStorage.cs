// Stand-in for DevExpress.DashboardWeb.IEditableDashboardStorage (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardWeb;

public interface IEditableDashboardStorage
{
    XDocument LoadDashboard(string dashboardID);
    void SaveDashboard(string dashboardID, XDocument dashboard);
    string AddDashboard(XDocument dashboard, string dashboardName);
    IEnumerable<string> GetDashboardIds();
}

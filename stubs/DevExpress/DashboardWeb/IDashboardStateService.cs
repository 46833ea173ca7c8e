// Stand-in for DevExpress.DashboardWeb.IDashboardStateService (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardWeb;

public interface IDashboardStateService
{
    DashboardState GetState(string dashboardId, XDocument dashboard);
}

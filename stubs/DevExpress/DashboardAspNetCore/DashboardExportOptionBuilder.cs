// Stand-in for DevExpress.DashboardAspNetCore.DashboardExportOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DashboardExportOptionBuilder
{
    public DashboardExportOptionBuilder AllowExportDashboard(bool value) => this;
    public DashboardExportOptionBuilder AllowExportDashboardItems(bool value) => this;
}

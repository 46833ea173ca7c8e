// Stand-in for DevExpress.DashboardAspNetCore.DashboardUrlStateOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DashboardUrlStateOptionBuilder
{
    internal bool IncludeState { get; private set; }
    public DashboardUrlStateOptionBuilder IncludeDashboardStateToUrl(bool value) { IncludeState = value; return this; }
}

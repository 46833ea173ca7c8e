// Stand-in for DevExpress.DashboardAspNetCore.DataRequestOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

public class DataRequestOptionBuilder
{
    public DataRequestOptionBuilder ItemDataRequestMode(ItemDataRequestMode value) => this;
    public DataRequestOptionBuilder ItemDataLoadingMode(ItemDataLoadingMode value) => this;
}

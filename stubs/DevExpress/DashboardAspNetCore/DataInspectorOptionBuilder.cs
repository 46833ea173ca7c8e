// Stand-in for DevExpress.DashboardAspNetCore.DataInspectorOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DataInspectorOptionBuilder
{
    public DataInspectorOptionBuilder AllowInspectAggregatedData(bool value) => this;
    public DataInspectorOptionBuilder AllowInspectRawData(bool value) => this;
}

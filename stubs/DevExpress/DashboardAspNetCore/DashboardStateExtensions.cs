// Stand-in for DevExpress.DashboardAspNetCore.DashboardStateExtensions (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using DevExpress.DashboardCommon;

namespace DevExpress.DashboardAspNetCore;

public static class DashboardStateExtensions
{
    public static void LoadFromJson(this DashboardState state, string json) => state.FromJson(json);
    public static string SaveToJson(this DashboardState state) => state.ToJson();
}

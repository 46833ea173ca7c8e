// Stand-in for DevExpress.DashboardAspNetCore.EndpointRouteBuilderExtension (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace DevExpress.DashboardAspNetCore;

public static class EndpointRouteBuilderExtension
{
    static int counter;
    public static ControllerActionEndpointConventionBuilder MapDashboardRoute(this IEndpointRouteBuilder endpoints, string prefix, string controllerName)
    {
        string name = "DashboardRoute_" + prefix + "_" + controllerName + "_" + Interlocked.Increment(ref counter);
        return endpoints.MapControllerRoute(name, prefix.Trim('/') + "/{action=Index}/{id?}", new { controller = controllerName });
    }
}

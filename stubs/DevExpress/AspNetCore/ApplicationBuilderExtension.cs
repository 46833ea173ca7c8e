// Stand-in for DevExpress.AspNetCore.ApplicationBuilderExtension (DevExpress ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Builder;

namespace DevExpress.AspNetCore;

public static class ApplicationBuilderExtension
{
    public static IApplicationBuilder UseDevExpressControls(this IApplicationBuilder app) => app;
}

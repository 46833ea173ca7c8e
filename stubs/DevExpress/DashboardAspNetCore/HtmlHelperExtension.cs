// Stand-in for DevExpress.DashboardAspNetCore.HtmlHelperExtension (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExpress.DashboardAspNetCore;

public static class HtmlHelperExtension
{
    public static DevExpressHtmlHelper DevExpress(this IHtmlHelper html) => new DevExpressHtmlHelper(html);
}

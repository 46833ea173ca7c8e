// Stand-in for DevExpress.DashboardAspNetCore.DevExpressHtmlHelper (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExpress.DashboardAspNetCore;

public class DevExpressHtmlHelper
{
    internal DevExpressHtmlHelper(IHtmlHelper html) { Html = html; }
    internal IHtmlHelper Html { get; }
    public DashboardExtension Dashboard(Action<DashboardExtensionSettings> configure)
    {
        var settings = new DashboardExtensionSettings();
        configure?.Invoke(settings);
        return new DashboardExtension(settings, Html);
    }
}

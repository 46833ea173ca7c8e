// Stand-in for DevExpress.DashboardAspNetCore.DashboardExtension (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;

namespace DevExpress.DashboardAspNetCore;

public class DashboardExtension
{
    readonly DashboardExtensionSettings settings;
    internal DashboardExtension(DashboardExtensionSettings settings) { this.settings = settings; }
    public object Model { get; private set; }
    public DashboardExtension Bind(object model) { Model = model; return this; }
    public IHtmlContent GetHtml() => new HtmlString("<div id=\"" + HtmlEncoder.Default.Encode(settings.Name ?? "dashboard") + "\"></div>");
}

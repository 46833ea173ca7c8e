// Stand-in for DevExpress.DashboardAspNetCore.DashboardExtension (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
// GetHtml renders the viewer's element with the settings the page gave it and the dashboard it was bound to (Bind) and, as DevExpress's MVC extensions do, writes it to the
// page being rendered (ViewContext.Writer) when there is one, so a page that calls it inside a code block still shows it.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExpress.DashboardAspNetCore;

public class DashboardExtension
{
    readonly DashboardExtensionSettings settings;
    readonly IHtmlHelper html;
    internal DashboardExtension(DashboardExtensionSettings settings, IHtmlHelper html = null) { this.settings = settings; this.html = html; }
    public object Model { get; private set; }
    public DashboardExtension Bind(object model) { Model = model; return this; }
    public IHtmlContent GetHtml()
    {
        var e = HtmlEncoder.Default;
        string markup = "<div id=\"" + e.Encode(settings.Name ?? "dashboard") + "\""
            + " data-controller=\"" + e.Encode(settings.ControllerName ?? "") + "\""
            + (Model is DevExpress.DashboardWeb.Mvc.DashboardSourceModel source ? " data-dashboard-id=\"" + e.Encode(source.DashboardId ?? "") + "\"" : "")
            + " data-working-mode=\"" + settings.WorkingMode + "\""
            + " data-initial-dashboard-state=\"" + e.Encode(settings.InitialDashboardState ?? "") + "\"></div>";
        var writer = html?.ViewContext?.Writer;
        if (writer == null)
            return new HtmlString(markup);
        writer.Write(markup);
        return HtmlString.Empty;
    }
}

// Stand-in for DevExpress.DashboardAspNetCore.DashboardController (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

/// <summary>
/// The client UI is not here. Under the prefix MapDashboardRoute gives, the routes answer as the
/// dashboard client would use them, through the configurator's dashboard storage:
/// GET dashboards (list), GET dashboards/{id} (XML), POST dashboards/{id} (save the XML body),
/// POST dashboards?name= (add); GET data-sources?dashboardId= (list), GET data-sources/{component}?dashboardId= (XML),
/// POST data-sources?dashboardId= (add the data source XML body to that dashboard).
/// </summary>
public abstract class DashboardController : Controller
{
    public DashboardController(DashboardConfigurator configurator, IDataProtectionProvider dataProtectionProvider = null)
    {
        DashboardConfigurator = configurator;
        DataProtectionProvider = dataProtectionProvider;
    }
    protected DashboardConfigurator DashboardConfigurator { get; }
    protected IDataProtectionProvider DataProtectionProvider { get; }

    XDocument ReadBody()
    {
        using var reader = new StreamReader(Request.Body);
        return XDocument.Parse(reader.ReadToEndAsync().GetAwaiter().GetResult());
    }

    [HttpGet, ActionName("dashboards")]
    public virtual IActionResult GetDashboards(string id)
    {
        var storage = DashboardConfigurator?.DashboardStorage;
        if (storage == null) return NotFound();
        if (string.IsNullOrEmpty(id)) return Json((storage.GetDashboardIds() ?? Enumerable.Empty<string>()).Select(d => new { id = d, name = d }));
        var dashboard = storage.LoadDashboard(id);
        return dashboard == null ? NotFound() : Content(dashboard.ToString(), "application/xml");
    }

    [HttpPost, HttpPut, ActionName("dashboards")]
    public virtual IActionResult SaveDashboards(string id, string name)
    {
        var storage = DashboardConfigurator?.DashboardStorage;
        if (storage == null) return NotFound();
        var dashboard = ReadBody();
        if (string.IsNullOrEmpty(id)) return Json(new { id = storage.AddDashboard(dashboard, name) });
        storage.SaveDashboard(id, dashboard);
        return Ok();
    }

    static IEnumerable<XElement> DataSources(XDocument dashboard) => dashboard?.Root?.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>();
    static string ComponentName(XElement source) => (string)source.Attribute("ComponentName") ?? (string)source.Attribute("Name");

    [HttpGet, ActionName("data-sources")]
    public virtual IActionResult GetDataSources(string id, string dashboardId)
    {
        var dashboard = DashboardConfigurator?.DashboardStorage?.LoadDashboard(dashboardId);
        if (dashboard == null) return NotFound();
        if (string.IsNullOrEmpty(id)) return Json(DataSources(dashboard).Select(s => new { id = ComponentName(s), name = (string)s.Attribute("Name"), type = s.Name.LocalName }));
        var source = DataSources(dashboard).FirstOrDefault(s => ComponentName(s) == id);
        return source == null ? NotFound() : Content(source.ToString(), "application/xml");
    }

    [HttpPost, ActionName("data-sources")]
    public virtual IActionResult AddDataSource(string dashboardId)
    {
        var storage = DashboardConfigurator?.DashboardStorage;
        var dashboard = storage?.LoadDashboard(dashboardId);
        if (dashboard == null) return NotFound();
        var source = ReadBody().Root;
        var list = dashboard.Root.Element("DataSources");
        if (list == null) dashboard.Root.AddFirst(list = new XElement("DataSources"));
        list.Elements().Where(s => ComponentName(s) == ComponentName(source)).Remove();
        list.Add(source);
        storage.SaveDashboard(dashboardId, dashboard);
        return Json(new { id = ComponentName(source) });
    }
}

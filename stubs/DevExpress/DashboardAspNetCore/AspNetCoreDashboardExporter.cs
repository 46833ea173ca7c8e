// Stand-in for DevExpress.DashboardAspNetCore.AspNetCoreDashboardExporter (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Hosting;
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

public class AspNetCoreDashboardExporter : WebDashboardExporter
{
    public AspNetCoreDashboardExporter(DashboardConfigurator configurator, IWebHostEnvironment hostingEnvironment) : base(configurator) { }
}

// Stand-in for DevExpress.DashboardAspNetCore.DashboardController (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

public abstract class DashboardController : Controller
{
    public DashboardController(DashboardConfigurator configurator, IDataProtectionProvider dataProtectionProvider = null)
    {
        DashboardConfigurator = configurator;
        DataProtectionProvider = dataProtectionProvider;
    }
    protected DashboardConfigurator DashboardConfigurator { get; }
    protected IDataProtectionProvider DataProtectionProvider { get; }
}

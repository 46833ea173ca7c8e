// Stand-in for DevExpress.DashboardAspNetCore.DashboardExtensionsOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

/// <summary>
/// Each method runs configure on a new builder and drops it, so none of these options take effect,
/// unlike DevExpress.
/// </summary>
public class DashboardExtensionsOptionBuilder
{
    public DashboardExtensionsOptionBuilder UrlState(Action<DashboardUrlStateOptionBuilder> configure) { configure?.Invoke(new DashboardUrlStateOptionBuilder()); return this; }
    public DashboardExtensionsOptionBuilder MobileLayout(Action<DashboardMobileLayoutOptionBuilder> configure) { configure?.Invoke(new DashboardMobileLayoutOptionBuilder()); return this; }
    public DashboardExtensionsOptionBuilder DataSourceWizard(Action<DataSourceWizardOptionBuilder> configure) { configure?.Invoke(new DataSourceWizardOptionBuilder()); return this; }
    public DashboardExtensionsOptionBuilder DataInspector(Action<DataInspectorOptionBuilder> configure) { configure?.Invoke(new DataInspectorOptionBuilder()); return this; }
    public DashboardExtensionsOptionBuilder DashboardExport(Action<DashboardExportOptionBuilder> configure) { configure?.Invoke(new DashboardExportOptionBuilder()); return this; }
    public DashboardExtensionsOptionBuilder ViewerApi(Action<DashboardViewerApiOptionBuilder> configure) { configure?.Invoke(new DashboardViewerApiOptionBuilder()); return this; }
}

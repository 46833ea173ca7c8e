// Stand-in for DevExpress.DashboardAspNetCore.DashboardViewerApiOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

/// <summary>
/// Every handler name is ignored here; DevExpress binds it to the matching client-side viewer
/// event.
/// </summary>
public class DashboardViewerApiOptionBuilder
{
    public DashboardViewerApiOptionBuilder OnItemClick(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemCaptionToolbarUpdated(string handler) => this;
    public DashboardViewerApiOptionBuilder OnDashboardTitleToolbarUpdated(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemWidgetOptionsPrepared(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemWidgetCreated(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemWidgetUpdated(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemMasterFilterStateChanged(string handler) => this;
    public DashboardViewerApiOptionBuilder OnItemElementCustomColor(string handler) => this;
}

// Stand-in for DevExpress.DashboardAspNetCore.DashboardClientSideEvents (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DashboardClientSideEvents
{
    public string ActionExecuting { get; set; }
    public string ItemCaptionToolbarUpdated { get; set; }
    public string DashboardTitleToolbarUpdated { get; set; }
}

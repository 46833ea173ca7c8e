// Stand-in for DevExpress.DashboardAspNetCore.DashboardMobileLayoutOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

public class DashboardMobileLayoutOptionBuilder
{
    public DashboardMobileLayoutOptionBuilder MobileLayoutEnabled(MobileLayoutMode value) => this;
    public DashboardMobileLayoutOptionBuilder ScrollableTitleHeight(int value) => this;
    public DashboardMobileLayoutOptionBuilder OverlayTitleHeight(int value) => this;
    public DashboardMobileLayoutOptionBuilder OverlayTitleMode(DashboardMobileLayoutOverlayTitleMode value) => this;
    public DashboardMobileLayoutOptionBuilder ScrollableTitleMode(DashboardMobileLayoutScrollableTitleMode value) => this;
}

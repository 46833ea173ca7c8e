// Stand-in for DevExpress.DashboardAspNetCore.DashboardExtensionSettings (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.
using DevExpress.DashboardWeb;

namespace DevExpress.DashboardAspNetCore;

/// <summary>
/// The option methods here pass a fresh builder to configure and drop it, so their settings are
/// lost, unlike DevExpress, where they shape the rendered dashboard.
/// </summary>
public class DashboardExtensionSettings
{
    public string Name { get; set; }
    public DashboardClientSideEvents ClientSideEvents { get; } = new DashboardClientSideEvents();
    public object CallbackRouteValues { get; set; }
    public object CustomActionRouteValues { get; set; }
    public string ControllerName { get; set; }
    public string LoadDashboardFromCodeAction { get; set; }
    public bool EnableAsyncLoading { get; set; }
    public bool ShowAsyncLoadWaitPanel { get; set; }
    public bool ParentWindowScrolling { get; set; }
    public bool ShowParameterSettingsDialog { get; set; }
    public bool ShowParametersToolbarItem { get; set; }
    public bool ShowSliderFilterFrames { get; set; }
    public WorkingMode WorkingMode { get; set; }
    public MobileLayoutMode MobileLayoutMode { get; set; }
    public LimitVisibleDataMode LimitVisibleDataMode { get; set; }
    public string InitialDashboardState { get; private set; }
    public void SetInitialDashboardState(string state) => InitialDashboardState = state;
    public void SetInitialDashboardState(int state) => InitialDashboardState = state.ToString();
    public void DashboardUrlStateOptions(Action<DashboardUrlStateOptionBuilder> configure) => configure?.Invoke(new DashboardUrlStateOptionBuilder());
    public void DashboardMobileLayoutOptions(Action<DashboardMobileLayoutOptionBuilder> configure) => configure?.Invoke(new DashboardMobileLayoutOptionBuilder());
    public void DataSourceWizardOptions(Action<DataSourceWizardOptionBuilder> configure) => configure?.Invoke(new DataSourceWizardOptionBuilder());
    public void DashboardViewerApiOptions(Action<DashboardViewerApiOptionBuilder> configure) => configure?.Invoke(new DashboardViewerApiOptionBuilder());
    public void DataRequestOptions(Action<DataRequestOptionBuilder> configure) => configure?.Invoke(new DataRequestOptionBuilder());
}

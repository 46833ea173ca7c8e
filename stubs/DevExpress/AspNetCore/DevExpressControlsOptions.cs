// Stand-in for DevExpress.AspNetCore.DevExpressControlsOptions (DevExpress ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.AspNetCore;

public class DevExpressControlsOptions
{
    public ResourcesType Resources { get; set; }
    public bool UseIntegratedClientSideResources { get; set; } = true;
}

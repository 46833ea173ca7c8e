// Stand-in for DevExpress.AspNetCore.ResourcesType (DevExpress ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.AspNetCore;

public enum ResourcesType
{
    None, DevExtreme, ThirdParty, All
}

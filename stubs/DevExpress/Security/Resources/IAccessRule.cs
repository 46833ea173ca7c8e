// Stand-in for DevExpress.Security.Resources.IAccessRule (DevExpress Security, not available here): only the members this program calls.

namespace DevExpress.Security.Resources;

public interface IAccessRule
{
    bool Allows(string resource);
}

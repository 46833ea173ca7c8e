// Stand-in for DevExpress.Security.Resources.AccessSettings (DevExpress Security, not available here): only the members this program calls.

namespace DevExpress.Security.Resources;

public class AccessSettings
{
    public static AccessSettings StaticResources { get; } = new AccessSettings();
    public static AccessSettings DataResources { get; } = new AccessSettings();
    public IReadOnlyList<IAccessRule> Rules { get; private set; } = Array.Empty<IAccessRule>();
    public void SetRules(params IAccessRule[] rules) => Rules = rules ?? Array.Empty<IAccessRule>();
}

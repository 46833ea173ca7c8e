// Stand-in for DevExpress.Security.Resources.UrlAccessRule (DevExpress Security, not available here): only the members this program calls.

namespace DevExpress.Security.Resources;

public class UrlAccessRule : IAccessRule
{
    UrlAccessRule(bool allow, string[] urls) { IsAllow = allow; Urls = urls ?? Array.Empty<string>(); }
    public bool IsAllow { get; }
    public string[] Urls { get; }
    public static UrlAccessRule Allow(params string[] urls) => new UrlAccessRule(true, urls);
    public bool Allows(string resource) => IsAllow && (Urls.Length == 0 || Urls.Any(u => resource.StartsWith(u, StringComparison.OrdinalIgnoreCase)));
}

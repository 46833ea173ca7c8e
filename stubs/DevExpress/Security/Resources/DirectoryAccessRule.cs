// Stand-in for DevExpress.Security.Resources.DirectoryAccessRule (DevExpress Security, not available here): only the members this program calls.

namespace DevExpress.Security.Resources;

public class DirectoryAccessRule : IAccessRule
{
    DirectoryAccessRule(bool allow, string[] directories) { IsAllow = allow; Directories = directories ?? Array.Empty<string>(); }
    public bool IsAllow { get; }
    public string[] Directories { get; }
    public static DirectoryAccessRule Allow(params string[] directories) => new DirectoryAccessRule(true, directories);
    public bool Allows(string resource) => IsAllow && Directories.Any(d => Path.GetFullPath(resource).StartsWith(Path.GetFullPath(d), StringComparison.OrdinalIgnoreCase));
}

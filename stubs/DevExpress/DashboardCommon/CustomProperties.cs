// Stand-in for DevExpress.DashboardCommon.CustomProperties (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CustomProperties
{
    readonly Dictionary<string, string> values = new Dictionary<string, string>();
    public void SetValue(string name, string value) => values[name] = value;
    public void SetValue(string name, string value, bool addToHistory) => values[name] = value;
    public string GetValue(string name) => values.TryGetValue(name, out var v) ? v : null;
    public IEnumerable<string> Names => values.Keys;
}

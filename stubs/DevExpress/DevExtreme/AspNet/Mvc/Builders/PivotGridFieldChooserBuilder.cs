// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridFieldChooserBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridFieldChooserBuilder
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    public PivotGridFieldChooserBuilder Enabled(bool value) { Options["enabled"] = value; return this; }
}

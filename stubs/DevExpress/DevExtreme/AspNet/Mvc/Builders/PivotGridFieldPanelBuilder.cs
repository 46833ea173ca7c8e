// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridFieldPanelBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridFieldPanelBuilder
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    public PivotGridFieldPanelBuilder ShowColumnFields(bool value) { Options["showColumnFields"] = value; return this; }
    public PivotGridFieldPanelBuilder ShowDataFields(bool value) { Options["showDataFields"] = value; return this; }
    public PivotGridFieldPanelBuilder ShowFilterFields(bool value) { Options["showFilterFields"] = value; return this; }
    public PivotGridFieldPanelBuilder ShowRowFields(bool value) { Options["showRowFields"] = value; return this; }
    public PivotGridFieldPanelBuilder AllowFieldDragging(bool value) { Options["allowFieldDragging"] = value; return this; }
    public PivotGridFieldPanelBuilder Visible(bool value) { Options["visible"] = value; return this; }
}

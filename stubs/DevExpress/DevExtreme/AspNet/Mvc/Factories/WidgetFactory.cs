// Stand-in for DevExtreme.AspNet.Mvc.Factories.WidgetFactory (DevExtreme ASP.NET MVC, not available here): only the widgets the views build.
using DevExtreme.AspNet.Mvc.Builders;

namespace DevExtreme.AspNet.Mvc.Factories;

public class WidgetFactory
{
    public PivotGridBuilder<object> PivotGrid() => new PivotGridBuilder<object>();
    public PivotGridBuilder<T> PivotGrid<T>() => new PivotGridBuilder<T>();
}

// Stand-in for DevExtreme.AspNet.Mvc.Builders.MvcDataSourceBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class MvcDataSourceBuilder
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    public MvcDataSourceBuilder Controller(string value) { Options["controller"] = value; return this; }
    public MvcDataSourceBuilder LoadAction(string value) { Options["loadAction"] = value; return this; }
    public MvcDataSourceBuilder LoadMethod(string value) { Options["loadMethod"] = value; return this; }
    public MvcDataSourceBuilder LoadParams(object value) { Options["loadParams"] = value; return this; }
}

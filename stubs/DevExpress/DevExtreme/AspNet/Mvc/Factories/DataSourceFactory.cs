// Stand-in for DevExtreme.AspNet.Mvc.Factories.DataSourceFactory (DevExtreme ASP.NET MVC, not available here): only the members this program calls.
using DevExtreme.AspNet.Mvc.Builders;

namespace DevExtreme.AspNet.Mvc.Factories;

public class DataSourceFactory
{
    public MvcDataSourceBuilder Mvc() => new MvcDataSourceBuilder();
}

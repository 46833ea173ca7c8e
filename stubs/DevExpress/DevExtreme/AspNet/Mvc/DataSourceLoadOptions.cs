// Stand-in for DevExtreme.AspNet.Mvc.DataSourceLoadOptions (DevExtreme ASP.NET MVC, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;

namespace DevExtreme.AspNet.Mvc;

[ModelBinder(BinderType = typeof(DataSourceLoadOptionsBinder))]
public class DataSourceLoadOptions : DevExtreme.AspNet.Data.DataSourceLoadOptionsBase
{
}

// Stand-in for DevExpress.AspNetCore.Reporting.QueryBuilder.QueryBuilderController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.DataAccess.Web;

namespace DevExpress.AspNetCore.Reporting.QueryBuilder;

public abstract class QueryBuilderController : Controller
{
    public QueryBuilderController(IQueryBuilderMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IQueryBuilderMvcControllerService ControllerService { get; }

    /// <summary>The client UI is not here: the route answers the connections the query builder offers (name → description).</summary>
    [HttpGet("DXXQB")]
    public virtual IActionResult Invoke()
        => Json(HttpContext.RequestServices.GetService<IDataSourceWizardConnectionStringsProvider>()?.GetConnectionDescriptions() ?? new Dictionary<string, string>());
}

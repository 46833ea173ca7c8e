// Stand-in for DevExpress.AspNetCore.Reporting.QueryBuilder.QueryBuilderController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

namespace DevExpress.AspNetCore.Reporting.QueryBuilder;

public abstract class QueryBuilderController : Controller
{
    public QueryBuilderController(IQueryBuilderMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IQueryBuilderMvcControllerService ControllerService { get; }
}

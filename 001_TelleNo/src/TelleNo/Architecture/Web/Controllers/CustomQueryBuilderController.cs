/*
 * Exposes the DevExpress query builder endpoints through this application's controller, passing
 * the injected service to the base class without adding behavior.
 */
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public class CustomQueryBuilderController : QueryBuilderController
    {
        public CustomQueryBuilderController(IQueryBuilderMvcControllerService controllerService)
         : base(controllerService)
        {

        }

    }
}

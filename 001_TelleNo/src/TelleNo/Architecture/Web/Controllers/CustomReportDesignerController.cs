/*
 * Exposes the DevExpress report designer endpoints through this application's controller. The
 * injected controller service is handed straight to the base class, and nothing is overridden or
 * added here.
 */
using DevExpress.AspNetCore.Reporting.ReportDesigner;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;
using DevExpress.XtraReports.Web.Extensions;

namespace TelleNo.Architecture.Web.Controllers
{
    public class CustomReportDesignerController : ReportDesignerController
    {
        public CustomReportDesignerController(IReportDesignerMvcControllerService controllerService)
         : base(controllerService)
        {

        }

    }
}

// Stand-in for DevExpress.AspNetCore.Reporting.ReportDesigner.ReportDesignerController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;

namespace DevExpress.AspNetCore.Reporting.ReportDesigner;

public abstract class ReportDesignerController : Controller
{
    public ReportDesignerController(IReportDesignerMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IReportDesignerMvcControllerService ControllerService { get; }
}

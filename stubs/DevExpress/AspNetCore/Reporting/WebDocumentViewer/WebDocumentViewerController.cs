// Stand-in for DevExpress.AspNetCore.Reporting.WebDocumentViewer.WebDocumentViewerController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer;

public abstract class WebDocumentViewerController : Controller
{
    public WebDocumentViewerController(IWebDocumentViewerMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IWebDocumentViewerMvcControllerService ControllerService { get; }
}

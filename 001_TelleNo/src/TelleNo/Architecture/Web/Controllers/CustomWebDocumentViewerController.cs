/*
 * Exposes the DevExpress web document viewer endpoints through this application's controller,
 * forwarding the injected service to the base class unchanged.
 */
using DevExpress.AspNetCore.Reporting.WebDocumentViewer;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public class CustomWebDocumentViewerController : WebDocumentViewerController
    {
        public CustomWebDocumentViewerController(IWebDocumentViewerMvcControllerService controllerService)
         : base(controllerService){
        
        }

    }
}

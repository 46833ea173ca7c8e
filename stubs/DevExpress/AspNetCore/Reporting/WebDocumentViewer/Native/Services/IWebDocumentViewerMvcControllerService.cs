// Stand-in for DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services.IWebDocumentViewerMvcControllerService (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

public interface IWebDocumentViewerMvcControllerService
{
}

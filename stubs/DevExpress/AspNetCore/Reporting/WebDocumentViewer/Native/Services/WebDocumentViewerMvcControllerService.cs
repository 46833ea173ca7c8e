// Stand-in for the DevExpress Reporting service behind IWebDocumentViewerMvcControllerService (DevExpress Reporting ASP.NET Core, not available here): registered by ConfigureReportingServices so the controllers built on it can be made.

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;

public sealed class WebDocumentViewerMvcControllerService : IWebDocumentViewerMvcControllerService
{
}

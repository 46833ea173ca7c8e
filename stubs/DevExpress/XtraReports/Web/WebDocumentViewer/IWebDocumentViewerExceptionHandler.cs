// Stand-in for DevExpress.XtraReports.Web.WebDocumentViewer.IWebDocumentViewerExceptionHandler (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.WebDocumentViewer;

public interface IWebDocumentViewerExceptionHandler
{
    string GetExceptionMessage(Exception ex);
}

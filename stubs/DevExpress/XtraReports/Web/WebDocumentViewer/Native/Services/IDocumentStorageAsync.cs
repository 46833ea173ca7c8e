// Stand-in for DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services.IDocumentStorageAsync (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.WebDocumentViewer.Native.Services;

public interface IDocumentStorageAsync
{
    Task ClearCache(TimeSpan amountOfTime);
}

// Stand-in for DevExpress.XtraReports.Web.ReportDesigner.Services.IReportDesignerExceptionHandler (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.ReportDesigner.Services;

public interface IReportDesignerExceptionHandler
{
    string GetExceptionMessage(Exception ex);
}

// Stand-in for DevExpress.XtraReports.Web.QueryBuilder.Services.IQueryBuilderExceptionHandler (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.QueryBuilder.Services;

public interface IQueryBuilderExceptionHandler
{
    string GetExceptionMessage(Exception ex);
}

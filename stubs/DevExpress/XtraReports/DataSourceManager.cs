// Stand-in for DevExpress.XtraReports.DataSourceManager (DevExpress Reporting, not available here): only the members this program calls.
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports;

public static class DataSourceManager
{
    public static IEnumerable<object> GetDataSources(XtraReport report, bool resolveAll)
        => report?.DataSource == null ? Enumerable.Empty<object>() : new[] { report.DataSource };
    public static void ReplaceDataSource(XtraReport report, object oldDataSource, object newDataSource, bool resolveAll)
    {
        if (report != null && ReferenceEquals(report.DataSource, oldDataSource)) report.DataSource = newDataSource;
    }
}

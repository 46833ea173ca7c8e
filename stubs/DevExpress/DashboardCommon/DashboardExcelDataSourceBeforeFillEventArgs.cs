// Stand-in for DevExpress.DashboardCommon.DashboardExcelDataSourceBeforeFillEventArgs (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DataAccess.Excel;

namespace DevExpress.DashboardCommon;

public class DashboardExcelDataSourceBeforeFillEventArgs : EventArgs
{
    public string DataSourceName { get; set; }
    public string FileName { get; set; }
    public Stream Stream { get; set; }
    public ExcelDocumentFormat StreamDocumentFormat { get; set; }
    public ExcelSourceOptions SourceOptions { get; set; }
}

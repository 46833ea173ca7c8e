// Stand-in for DevExpress.DashboardWeb.ExcelDataSourceBeforeFillWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public class ExcelDataSourceBeforeFillWebEventArgs : DevExpress.DashboardCommon.DashboardExcelDataSourceBeforeFillEventArgs
{
    public string DashboardId { get; set; }
}

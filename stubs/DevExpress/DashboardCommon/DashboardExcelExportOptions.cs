// Stand-in for DevExpress.DashboardCommon.DashboardExcelExportOptions (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardExcelExportOptions
{
    public string SheetName { get; set; }
}

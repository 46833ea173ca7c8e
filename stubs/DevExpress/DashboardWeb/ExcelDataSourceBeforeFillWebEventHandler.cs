// Stand-in for DevExpress.DashboardWeb.ExcelDataSourceBeforeFillWebEventHandler (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public delegate void ExcelDataSourceBeforeFillWebEventHandler(object sender, ExcelDataSourceBeforeFillWebEventArgs e);

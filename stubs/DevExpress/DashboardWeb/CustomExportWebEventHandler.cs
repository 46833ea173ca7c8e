// Stand-in for DevExpress.DashboardWeb.CustomExportWebEventHandler (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardWeb;

public delegate void CustomExportWebEventHandler(object sender, CustomExportWebEventArgs e);

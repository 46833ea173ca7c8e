// Stand-in for DevExpress.DashboardCommon.DashboardImageExportOptions (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardImageExportOptions
{
    public DashboardExportImageFormat Format { get; set; }
    public int Resolution { get; set; } = 96;
    public string Title { get; set; }
}

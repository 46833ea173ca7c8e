// Stand-in for DevExpress.DashboardCommon.DashboardExportImageFormat (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DashboardExportImageFormat
{
    Png, Gif, Jpg
}

// Stand-in for DevExpress.DashboardCommon.DashboardExportDocumentScaleMode (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DashboardExportDocumentScaleMode
{
    None, UseScaleFactor, AutoFitToPagesWidth, AutoFitWithinOnePage
}

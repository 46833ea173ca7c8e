// Stand-in for DevExpress.DashboardCommon.DashboardPdfExportOptions (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardPdfExportOptions
{
    public DashboardExportDocumentScaleMode DocumentScaleMode { get; set; }
    public DevExpress.Drawing.Printing.DXPaperKind PaperKind { get; set; } = DevExpress.Drawing.Printing.DXPaperKind.Letter;
    public string Title { get; set; }
}

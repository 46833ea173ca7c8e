// Stand-in for DevExpress.XtraReports.UI.TopMarginBand (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class TopMarginBand : Band
{
}

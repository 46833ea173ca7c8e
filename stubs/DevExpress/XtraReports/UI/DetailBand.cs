// Stand-in for DevExpress.XtraReports.UI.DetailBand (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class DetailBand : Band
{
}

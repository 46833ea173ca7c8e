// Stand-in for DevExpress.XtraReports.UI.Band (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class Band : XRControl
{
}

// Stand-in for DevExpress.XtraReports.UI.BandCollection (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class BandCollection : List<Band>
{
}

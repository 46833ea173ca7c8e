// Stand-in for DevExpress.DashboardCommon.DashboardItem (DevExpress Dashboard, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardItem : IDashboardComponent
{
    public string ComponentName { get; set; }
    public string Name { get; set; }
    public bool ShowCaption { get; set; } = true;
    public CustomProperties CustomProperties { get; } = new CustomProperties();
    internal XElement SourceElement { get; set; }
    internal virtual string XmlName => "Item";
}

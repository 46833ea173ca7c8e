// Stand-in for DevExpress.DashboardCommon.DataItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataItem
{
    public string DataMember { get; set; }
    public string Name { get; set; }
    public string UniqueId { get; set; }
    public DataItemNumericFormat NumericFormat { get; } = new DataItemNumericFormat();
}

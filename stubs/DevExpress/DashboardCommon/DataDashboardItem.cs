// Stand-in for DevExpress.DashboardCommon.DataDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataDashboardItem : DashboardItem
{
    internal List<DataItem> DataItems { get; } = new List<DataItem>();
    internal string DataSourceComponentName { get; set; }
    internal void AddDataItem(DataItem item) { if (!DataItems.Contains(item)) DataItems.Add(item); }
    public IDashboardDataSource DataSource { get; set; }
    public string DataMember { get; set; }
    public virtual IList<Dimension> GetDimensions() => DataItems.OfType<Dimension>().ToList();
    public virtual IList<Measure> GetMeasures() => DataItems.OfType<Measure>().ToList();
}

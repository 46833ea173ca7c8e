// Stand-in for DevExpress.DashboardCommon.Dimension (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class Dimension : DataItem
{
    public Dimension() { }
    public Dimension(string dataMember) { DataMember = dataMember; }
    public Dimension(string id, string dataMember) { UniqueId = id; DataMember = dataMember; }
    public DimensionTopNOptions TopNOptions { get; } = new DimensionTopNOptions();
}

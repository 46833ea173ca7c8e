// Stand-in for DevExpress.DashboardCommon.DataItemRepository (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataItemRepository
{
    readonly DataDashboardItem owner;
    internal DataItemRepository(DataDashboardItem owner) { this.owner = owner; }
    public void Add(DataItem dataItem, string uniqueName) { dataItem.UniqueId = uniqueName; owner.AddDataItem(dataItem); }
}

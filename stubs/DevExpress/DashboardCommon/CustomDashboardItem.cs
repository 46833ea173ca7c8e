// Stand-in for DevExpress.DashboardCommon.CustomDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CustomDashboardItem : DataDashboardItem
{
    public CustomDashboardItem() { DataItemRepository = new DataItemRepository(this); }
    public string CustomItemType { get; set; }
    public DataItemRepository DataItemRepository { get; }
    internal Dictionary<string, List<DataItem>> Bindings { get; } = new Dictionary<string, List<DataItem>>();
    public void AddBindings(string bindingName, bool array, IEnumerable<DataItem> dataItems)
    {
        if (!Bindings.TryGetValue(bindingName, out var list)) Bindings[bindingName] = list = new List<DataItem>();
        list.AddRange(dataItems);
    }
    internal override string XmlName => "CustomItem";
}

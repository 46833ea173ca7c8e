// Stand-in for DevExpress.DashboardWeb.CustomExportWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DashboardCommon.ViewerData;

namespace DevExpress.DashboardWeb;

public class CustomExportWebEventArgs : EventArgs
{
    public string DashboardId { get; set; }
    public object Report { get; set; }
    public Dictionary<string, DevExpress.XtraReports.UI.XRControl> GetPrintableControls() => new Dictionary<string, DevExpress.XtraReports.UI.XRControl>();
    // The exporter hands over how an item's data is read (its data source's rows, aggregated).
    internal Func<string, MultiDimensionalData> ItemDataReader { get; set; }
    public MultiDimensionalData GetItemData(string itemComponentName) => ItemDataReader?.Invoke(itemComponentName) ?? new MultiDimensionalData();
}

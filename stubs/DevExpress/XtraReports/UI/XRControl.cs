// Stand-in for DevExpress.XtraReports.UI.XRControl (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.UI;

public class XRControl : IDisposable
{
    public string Name { get; set; }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
}

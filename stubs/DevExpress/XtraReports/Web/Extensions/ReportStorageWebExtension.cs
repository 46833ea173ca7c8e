// Stand-in for DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension (DevExpress Reporting, not available here): only the members this program calls.
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Web.Extensions;

/// <summary>
/// Keeps one registered storage globally; every base member returns a fixed default and stores
/// nothing.
/// </summary>
public class ReportStorageWebExtension
{
    public static ReportStorageWebExtension Global { get; private set; }
    public static void RegisterExtensionGlobal(ReportStorageWebExtension extension) => Global = extension;

    public virtual bool CanSetData(string url) => false;
    public virtual bool IsValidUrl(string url) => false;
    public virtual byte[] GetData(string url) => null;
    public virtual Dictionary<string, string> GetUrls() => new Dictionary<string, string>();
    public virtual void SetData(XtraReport report, string url) { }
    public virtual string SetNewData(XtraReport report, string defaultUrl) => defaultUrl;
}

// Stand-in for DevExpress.XtraReports.Web.Extensions.ReportStorageWebExtension (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.Extensions;

public class ReportStorageWebExtension
{
    public static ReportStorageWebExtension Global { get; private set; }
    public static void RegisterExtensionGlobal(ReportStorageWebExtension extension) => Global = extension;
}

// Stand-in for DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services.IReportDesignerMvcControllerService (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;

public interface IReportDesignerMvcControllerService
{
}

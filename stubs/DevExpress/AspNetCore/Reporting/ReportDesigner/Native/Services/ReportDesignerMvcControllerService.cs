// Stand-in for the DevExpress Reporting service behind IReportDesignerMvcControllerService (DevExpress Reporting ASP.NET Core, not available here): registered by ConfigureReportingServices so the controllers built on it can be made.

namespace DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;

public sealed class ReportDesignerMvcControllerService : IReportDesignerMvcControllerService
{
}

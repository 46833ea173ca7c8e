// Stand-in for DevExpress.AspNetCore.Reporting.ReportingConfigurationBuilder (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.AspNetCore.Reporting;

/// <summary>
/// UseDevelopmentMode only sets a flag in this stub; DevExpress's version switches on development
/// mode.
/// </summary>
public class ReportingConfigurationBuilder
{
    internal ReportingConfigurationBuilder(IServiceCollection services) { Services = services; }
    internal IServiceCollection Services { get; }
    internal bool DevelopmentMode { get; private set; }
    public ReportingConfigurationBuilder UseDevelopmentMode() { DevelopmentMode = true; return this; }
    public ReportingConfigurationBuilder ConfigureReportDesigner(Action<ReportDesignerConfigurationBuilder> configure) { configure?.Invoke(new ReportDesignerConfigurationBuilder(Services)); return this; }
    public ReportingConfigurationBuilder ConfigureWebDocumentViewer(Action<WebDocumentViewerConfigurationBuilder> configure) { configure?.Invoke(new WebDocumentViewerConfigurationBuilder(Services)); return this; }
}

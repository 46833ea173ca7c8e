// Stand-in for DevExpress.AspNetCore.Reporting.ReportingServiceCollectionExtension (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DevExpress.AspNetCore.Reporting;

/// <summary>
/// Registers only three empty controller services and runs configure; DevExpress's version
/// registers the full reporting service set.
/// </summary>
public static class ReportingServiceCollectionExtension
{
    public static IServiceCollection ConfigureReportingServices(this IServiceCollection services, Action<ReportingConfigurationBuilder> configure)
    {
        services.TryAddSingleton<ReportDesigner.Native.Services.IReportDesignerMvcControllerService, ReportDesigner.Native.Services.ReportDesignerMvcControllerService>();
        services.TryAddSingleton<QueryBuilder.Native.Services.IQueryBuilderMvcControllerService, QueryBuilder.Native.Services.QueryBuilderMvcControllerService>();
        services.TryAddSingleton<WebDocumentViewer.Native.Services.IWebDocumentViewerMvcControllerService, WebDocumentViewer.Native.Services.WebDocumentViewerMvcControllerService>();
        configure?.Invoke(new ReportingConfigurationBuilder(services));
        return services;
    }
}

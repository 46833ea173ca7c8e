// Stand-in for DevExpress.AspNetCore.Reporting.ReportingServiceCollectionExtension (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.AspNetCore.Reporting;

public static class ReportingServiceCollectionExtension
{
    public static IServiceCollection ConfigureReportingServices(this IServiceCollection services, Action<ReportingConfigurationBuilder> configure)
    {
        configure?.Invoke(new ReportingConfigurationBuilder(services));
        return services;
    }
}

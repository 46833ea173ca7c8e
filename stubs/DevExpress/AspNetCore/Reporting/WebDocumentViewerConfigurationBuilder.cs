// Stand-in for DevExpress.AspNetCore.Reporting.WebDocumentViewerConfigurationBuilder (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;
using DevExpress.DataAccess.Web;

namespace DevExpress.AspNetCore.Reporting;

public class WebDocumentViewerConfigurationBuilder
{
    readonly IServiceCollection services;
    internal WebDocumentViewerConfigurationBuilder(IServiceCollection services) { this.services = services; }
    public WebDocumentViewerConfigurationBuilder RegisterConnectionProviderFactory<T>() where T : class, IConnectionProviderFactory
    {
        services.AddScoped<IConnectionProviderFactory, T>();
        return this;
    }
}

// Stand-in for DevExpress.AspNetCore.ServiceCollectionExtension (DevExpress ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.AspNetCore;

public static class ServiceCollectionExtension
{
    public static IServiceCollection AddDevExpressControls(this IServiceCollection services, Action<DevExpressControlsOptions> setupAction = null)
    {
        var options = new DevExpressControlsOptions();
        setupAction?.Invoke(options);
        services.AddSingleton(options);
        return services;
    }
}

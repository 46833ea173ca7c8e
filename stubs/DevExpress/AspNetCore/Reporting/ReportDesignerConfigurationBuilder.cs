// Stand-in for DevExpress.AspNetCore.Reporting.ReportDesignerConfigurationBuilder (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.Extensions.DependencyInjection;
using DevExpress.DataAccess.Web;

namespace DevExpress.AspNetCore.Reporting;

/// <summary>
/// Unlike DevExpress's builder, this stub ignores the overrideWebConfigConnections argument.
/// </summary>
public class ReportDesignerConfigurationBuilder
{
    readonly IServiceCollection services;
    internal ReportDesignerConfigurationBuilder(IServiceCollection services) { this.services = services; }
    internal bool CustomSqlEnabled { get; private set; }
    public ReportDesignerConfigurationBuilder EnableCustomSql() { CustomSqlEnabled = true; return this; }
    public ReportDesignerConfigurationBuilder RegisterDataSourceWizardConnectionStringsProvider<T>(bool overrideWebConfigConnections) where T : class, IDataSourceWizardConnectionStringsProvider
    {
        services.AddScoped<IDataSourceWizardConnectionStringsProvider, T>();
        return this;
    }
}

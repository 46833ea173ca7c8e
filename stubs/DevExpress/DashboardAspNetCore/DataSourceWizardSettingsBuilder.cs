// Stand-in for DevExpress.DashboardAspNetCore.DataSourceWizardSettingsBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DataSourceWizardSettingsBuilder
{
    public DataSourceWizardSettingsBuilder EnableSqlDataSource(bool value) => this;
    public DataSourceWizardSettingsBuilder EnableFederationDataSource(bool value) => this;
    public DataSourceWizardSettingsBuilder EnableJsonDataSource(bool value) => this;
    public DataSourceWizardSettingsBuilder EnableOlapDataSource(bool value) => this;
}

// Stand-in for DevExpress.DashboardAspNetCore.DataSourceWizardOptionBuilder (DevExpress Dashboard ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.DashboardAspNetCore;

public class DataSourceWizardOptionBuilder
{
    public DataSourceWizardOptionBuilder EnableCustomSql(bool value) => this;
    public DataSourceWizardOptionBuilder AllowCreateNewJsonConnection(bool value) => this;
    public DataSourceWizardOptionBuilder WizardSettings(Action<DataSourceWizardSettingsBuilder> configure) { configure?.Invoke(new DataSourceWizardSettingsBuilder()); return this; }
}

// Stand-in for DevExpress.DashboardWeb.DashboardConfigurator (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DataAccess.Web;

namespace DevExpress.DashboardWeb;

/// <summary>
/// Only CustomExport is ever raised here, through OnCustomExport; the other events are declared but
/// never raised, unlike the DevExpress configurator, which raises them while serving dashboards.
/// </summary>
public class DashboardConfigurator
{
    public event EventHandler<ConfigureDataConnectionWebEventArgs> ConfigureDataConnection;
    public event EventHandler<DataLoadingWebEventArgs> DataLoading;
    public event CustomExportWebEventHandler CustomExport;
    public event EventHandler<CustomParametersWebEventArgs> CustomParameters;
    public event ExcelDataSourceBeforeFillWebEventHandler ExcelDataSourceBeforeFill;
    public event EventHandler<CustomPaletteWebEventArgs> CustomPalette;
    public event EventHandler<ConnectionErrorWebEventArgs> ConnectionError;
    public event EventHandler<ConfigureDataReloadingTimeoutWebEventArgs> ConfigureDataReloadingTimeout;
    public event EventHandler<DataSourceCacheKeyCreatedEventArgs> DataSourceCacheKeyCreated;
    public event EventHandler<ValidateDashboardCustomSqlQueryWebEventArgs> ValidateCustomSqlQuery;
    public event EventHandler<VerifyClientTrustLevelEventArgs> VerifyClientTrustLevel;

    public bool AllowExecutingCustomSql { get; set; }
    public bool DataSourceCacheEnabled { get; set; } = true;
    public IEditableDashboardStorage DashboardStorage { get; private set; }
    public DataSourceInMemoryStorage DataSourceStorage { get; private set; }
    public IDataSourceWizardConnectionStringsProvider ConnectionStringsProvider { get; private set; }

    public void SetDashboardStorage(IEditableDashboardStorage storage) => DashboardStorage = storage;
    internal bool HasCustomExport => CustomExport != null;
    internal void OnCustomExport(CustomExportWebEventArgs e) => CustomExport?.Invoke(this, e);
    public void SetDataSourceStorage(DataSourceInMemoryStorage storage) => DataSourceStorage = storage;
    public void SetConnectionStringsProvider(IDataSourceWizardConnectionStringsProvider provider) => ConnectionStringsProvider = provider;
}

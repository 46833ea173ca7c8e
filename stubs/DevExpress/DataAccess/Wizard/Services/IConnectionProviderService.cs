// Stand-in for DevExpress.DataAccess.Wizard.Services.IConnectionProviderService (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.Sql;

namespace DevExpress.DataAccess.Wizard.Services;

public interface IConnectionProviderService
{
    SqlDataConnection LoadConnection(string connectionName);
}

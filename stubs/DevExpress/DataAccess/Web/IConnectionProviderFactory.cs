// Stand-in for DevExpress.DataAccess.Web.IConnectionProviderFactory (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.Wizard.Services;

namespace DevExpress.DataAccess.Web;

public interface IConnectionProviderFactory
{
    IConnectionProviderService Create();
}

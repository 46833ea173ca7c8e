// Stand-in for DevExpress.DataAccess.Web.IDataSourceWizardConnectionStringsProvider (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Web;

public interface IDataSourceWizardConnectionStringsProvider
{
    Dictionary<string, string> GetConnectionDescriptions();
    DataConnectionParametersBase GetDataConnectionParameters(string name);
}

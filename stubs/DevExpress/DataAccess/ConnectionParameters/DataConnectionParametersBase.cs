// Stand-in for DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public abstract class DataConnectionParametersBase
{
}

// Stand-in for DevExpress.DataAccess.ConnectionParameters.MySqlSslMode (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public enum MySqlSslMode
{
    Default, None, Required
}

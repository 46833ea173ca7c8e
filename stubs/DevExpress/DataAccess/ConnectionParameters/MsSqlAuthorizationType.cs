// Stand-in for DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public enum MsSqlAuthorizationType
{
    Windows, SqlServer
}

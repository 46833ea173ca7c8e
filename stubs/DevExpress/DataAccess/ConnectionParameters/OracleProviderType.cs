// Stand-in for DevExpress.DataAccess.ConnectionParameters.OracleProviderType (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public enum OracleProviderType
{
    Native, ODAC, ODP, ODPManaged, OdacUnmanaged
}

// Stand-in for DevExpress.DataAccess.ConnectionParameters.OracleConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class OracleConnectionParameters : DataConnectionParametersBase
{
    public string ServerName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public OracleProviderType ProviderType { get; set; }
}

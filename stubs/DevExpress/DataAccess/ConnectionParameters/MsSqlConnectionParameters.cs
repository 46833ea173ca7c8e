// Stand-in for DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class MsSqlConnectionParameters : DataConnectionParametersBase
{
    public string ServerName { get; set; }
    public string DatabaseName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public MsSqlAuthorizationType AuthorizationType { get; set; }
    public DevExpress.Utils.DefaultBoolean TrustServerCertificate { get; set; }
}

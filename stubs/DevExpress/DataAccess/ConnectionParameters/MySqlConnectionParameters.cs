// Stand-in for DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class MySqlConnectionParameters : DataConnectionParametersBase
{
    public string ServerName { get; set; }
    public string DatabaseName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public int PortNumber { get; set; }
    public MySqlSslMode SslMode { get; set; }
}

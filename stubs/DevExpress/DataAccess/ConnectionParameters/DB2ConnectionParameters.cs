// Stand-in for DevExpress.DataAccess.ConnectionParameters.DB2ConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class DB2ConnectionParameters : DataConnectionParametersBase
{
    public string ServerName { get; set; }
    public string DatabaseName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

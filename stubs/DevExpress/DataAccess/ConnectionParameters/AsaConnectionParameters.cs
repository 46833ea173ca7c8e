// Stand-in for DevExpress.DataAccess.ConnectionParameters.AsaConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class AsaConnectionParameters : DataConnectionParametersBase
{
    public string ServerName { get; set; }
    public string Hostname { get; set; }
    public string DatabaseName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

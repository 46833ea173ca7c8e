// Stand-in for DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class CustomStringConnectionParameters : DataConnectionParametersBase
{
    public CustomStringConnectionParameters() { }
    public CustomStringConnectionParameters(string connectionString) { ConnectionString = connectionString; }
    public string ConnectionString { get; set; }
}

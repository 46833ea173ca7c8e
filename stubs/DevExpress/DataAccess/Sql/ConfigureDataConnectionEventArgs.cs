// Stand-in for DevExpress.DataAccess.Sql.ConfigureDataConnectionEventArgs (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Sql;

public class ConfigureDataConnectionEventArgs : EventArgs
{
    public ConfigureDataConnectionEventArgs() { }
    public ConfigureDataConnectionEventArgs(string connectionName, DataConnectionParametersBase connectionParameters) { ConnectionName = connectionName; ConnectionParameters = connectionParameters; }
    public string ConnectionName { get; set; }
    public DataConnectionParametersBase ConnectionParameters { get; set; }
}

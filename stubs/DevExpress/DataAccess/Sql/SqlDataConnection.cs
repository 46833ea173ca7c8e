// Stand-in for DevExpress.DataAccess.Sql.SqlDataConnection (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Sql;

public class SqlDataConnection : DevExpress.DataAccess.DataConnectionBase
{
    public SqlDataConnection() { }
    public SqlDataConnection(string name, DataConnectionParametersBase connectionParameters) { Name = name; ConnectionParameters = connectionParameters; }
}

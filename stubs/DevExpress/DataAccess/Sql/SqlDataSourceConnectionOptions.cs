// Stand-in for DevExpress.DataAccess.Sql.SqlDataSourceConnectionOptions (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class SqlDataSourceConnectionOptions
{
    public int? CommandTimeout { get; set; }
    public int? DbCommandTimeout { get; set; }
    public bool CloseConnection { get; set; } = true;
}

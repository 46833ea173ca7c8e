// Stand-in for DevExpress.DataAccess.Sql.SqlQueryCollection (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class SqlQueryCollection : List<SqlQuery>
{
    public SqlQuery this[string name] => this.FirstOrDefault(q => q.Name == name);
}

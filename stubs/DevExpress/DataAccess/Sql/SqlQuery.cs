// Stand-in for DevExpress.DataAccess.Sql.SqlQuery (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public abstract class SqlQuery
{
    public string Name { get; set; }
    public QueryParameterCollection Parameters { get; } = new QueryParameterCollection();
    internal abstract string GetSql();
}

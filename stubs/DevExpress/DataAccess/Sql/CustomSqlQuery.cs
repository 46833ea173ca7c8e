// Stand-in for DevExpress.DataAccess.Sql.CustomSqlQuery (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class CustomSqlQuery : SqlQuery
{
    public CustomSqlQuery() { }
    public CustomSqlQuery(string name, string sql) { Name = name; Sql = sql; }
    public string Sql { get; set; }
    internal override string GetSql() => Sql;
}

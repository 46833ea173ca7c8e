// Stand-in for DevExpress.DataAccess.Sql.SelectQuery (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class SelectQuery : SqlQuery
{
    public string TableName { get; set; }
    public List<string> Columns { get; } = new List<string>();
    internal override string GetSql() => "SELECT " + (Columns.Count == 0 ? "*" : string.Join(", ", Columns.Select(c => "\"" + c + "\""))) + " FROM \"" + TableName + "\"";
}

// Stand-in for DevExpress.DataAccess.Sql.SelectQueryFluentBuilder (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class SelectQueryFluentBuilder
{
    readonly SelectQuery query = new SelectQuery();
    public static SelectQueryFluentBuilder AddTable(string tableName) { var b = new SelectQueryFluentBuilder(); b.query.TableName = tableName; return b; }
    public SelectQueryFluentBuilder SelectColumns(params string[] columns) { query.Columns.AddRange(columns); return this; }
    public SelectQueryFluentBuilder SelectColumn(string column) { query.Columns.Add(column); return this; }
    /// <summary>
    /// Drops columns picked earlier so the SQL uses *, whereas the library keeps them.
    /// </summary>
    public SelectQueryFluentBuilder SelectAllColumns() { query.Columns.Clear(); return this; }
    public SelectQuery Build(string queryName) { query.Name = queryName; return query; }
}

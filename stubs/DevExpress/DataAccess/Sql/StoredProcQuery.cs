// Stand-in for DevExpress.DataAccess.Sql.StoredProcQuery (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class StoredProcQuery : SqlQuery
{
    public StoredProcQuery() { }
    public StoredProcQuery(string name, string storedProcName) { Name = name; StoredProcName = storedProcName; }
    public string StoredProcName { get; set; }
    internal override string GetSql() => throw new NotSupportedException("Stored procedures are not supported by the DevExpress stand-in.");
}

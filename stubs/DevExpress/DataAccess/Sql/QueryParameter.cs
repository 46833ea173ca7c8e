// Stand-in for DevExpress.DataAccess.Sql.QueryParameter (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class QueryParameter
{
    public QueryParameter() { }
    public QueryParameter(string name, Type type, object value) { Name = name; Type = type; Value = value; }
    public string Name { get; set; }
    public Type Type { get; set; }
    public object Value { get; set; }
}

// Stand-in for DevExpress.DataAccess.Sql.ResultColumn (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.Sql.DataApi;

namespace DevExpress.DataAccess.Sql;

public class ResultColumn : IColumn
{
    public ResultColumn(string name, Type type) { Name = name; Type = type; }
    public string Name { get; }
    public Type Type { get; }
}

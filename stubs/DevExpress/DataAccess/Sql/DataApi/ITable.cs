// Stand-in for DevExpress.DataAccess.Sql.DataApi.ITable (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql.DataApi;

public interface ITable
{
    string Name { get; }
    IEnumerable<IColumn> Columns { get; }
}

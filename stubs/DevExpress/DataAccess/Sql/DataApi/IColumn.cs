// Stand-in for DevExpress.DataAccess.Sql.DataApi.IColumn (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql.DataApi;

public interface IColumn
{
    string Name { get; }
    Type Type { get; }
}

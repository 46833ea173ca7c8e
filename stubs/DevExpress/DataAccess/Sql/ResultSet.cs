// Stand-in for DevExpress.DataAccess.Sql.ResultSet (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class ResultSet : List<ResultTable>
{
    public ResultTable this[string name] => this.FirstOrDefault(t => t.Name == name) ?? throw new KeyNotFoundException("No result table named '" + name + "'.");
}

// Stand-in for DevExpress.DataAccess.Sql.ResultSet (DevExpress Data Access, not available here): only the members this program calls.
using System.Data;

namespace DevExpress.DataAccess.Sql;

public class ResultSet : List<ResultTable>
{
    public ResultTable this[string name] => this.FirstOrDefault(t => t.Name == name) ?? throw new KeyNotFoundException("No result table named '" + name + "'.");
    // The rows of the data member, or of the first table when none has that name.
    internal DataTable Table(string dataMember) => (this.FirstOrDefault(t => t.Name == dataMember) ?? this.FirstOrDefault())?.Data;
}

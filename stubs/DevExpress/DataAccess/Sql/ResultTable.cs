// Stand-in for DevExpress.DataAccess.Sql.ResultTable (DevExpress Data Access, not available here): only the members this program calls.
using System.Data;
using DevExpress.DataAccess.Sql.DataApi;

namespace DevExpress.DataAccess.Sql;

public class ResultTable : ITable
{
    public ResultTable(string name, DataTable data) { Name = name; Data = data; }
    public string Name { get; }
    public DataTable Data { get; }
    public IEnumerable<IColumn> Columns => Data.Columns.Cast<DataColumn>().Select(c => (IColumn)new ResultColumn(c.ColumnName, c.DataType)).ToList();
    public int Count => Data.Rows.Count;
}

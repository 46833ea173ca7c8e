// Stand-in for DevExpress.DataAccess.ValidateCustomSqlQueryEventArgs (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.Sql;

namespace DevExpress.DataAccess;

public class ValidateCustomSqlQueryEventArgs : EventArgs
{
    public ValidateCustomSqlQueryEventArgs(CustomSqlQuery query) { CustomSqlQuery = query; }
    public CustomSqlQuery CustomSqlQuery { get; }
    public bool Valid { get; set; } = true;
    public string ExceptionMessage { get; set; }
}

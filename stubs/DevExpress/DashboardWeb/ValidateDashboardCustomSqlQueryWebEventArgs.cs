// Stand-in for DevExpress.DashboardWeb.ValidateDashboardCustomSqlQueryWebEventArgs (DevExpress Dashboard, not available here): only the members this program calls.
using DevExpress.DataAccess.Sql;

namespace DevExpress.DashboardWeb;

public class ValidateDashboardCustomSqlQueryWebEventArgs : DevExpress.DataAccess.ValidateCustomSqlQueryEventArgs
{
    public ValidateDashboardCustomSqlQueryWebEventArgs(CustomSqlQuery query) : base(query) { }
    public string DashboardId { get; set; }
    public string DataSourceName { get; set; }
}

// Stand-in for DevExpress.DataAccess.Sql.QueryParameterCollection (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.Sql;

public class QueryParameterCollection : List<QueryParameter>
{
}

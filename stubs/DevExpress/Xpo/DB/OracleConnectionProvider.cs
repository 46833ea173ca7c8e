// Stand-in for DevExpress.Xpo.DB.OracleConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class OracleConnectionProvider
{
    public static string GetConnectionString(string server, string userId, string password) => "XpoProvider=Oracle;Data Source=" + server + ";user id=" + userId + ";password=" + password + ";";
}

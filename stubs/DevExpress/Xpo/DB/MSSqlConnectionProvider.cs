// Stand-in for DevExpress.Xpo.DB.MSSqlConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class MSSqlConnectionProvider
{
    public static string GetConnectionString(string server, string userId, string password, string database) => "XpoProvider=MSSqlServer;data source=" + server + ";user id=" + userId + ";password=" + password + ";initial catalog=" + database + ";Persist Security Info=true";
}

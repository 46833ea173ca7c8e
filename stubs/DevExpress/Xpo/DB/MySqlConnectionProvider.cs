// Stand-in for DevExpress.Xpo.DB.MySqlConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class MySqlConnectionProvider
{
    /// <summary>
    /// Empty here, whereas in XPO, Register adds this provider to its data store factories.
    /// </summary>
    public static void Register() { }
    public static string GetConnectionString(string server, string userId, string password, string database) => "XpoProvider=MySql;server=" + server + ";user id=" + userId + ";password=" + password + ";database=" + database + ";persist security info=true;CharSet=utf8;";
    public static string GetConnectionString(string server, int port, string userId, string password, string database) => "XpoProvider=MySql;server=" + server + ";port=" + port + ";user id=" + userId + ";password=" + password + ";database=" + database + ";persist security info=true;CharSet=utf8;";
}

// Stand-in for DevExpress.Xpo.DB.DB2ConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class DB2ConnectionProvider
{
    public static string GetConnectionString(string server, string database, string userId, string password) => "XpoProvider=DB2;Server=" + server + ";Database=" + database + ";UID=" + userId + ";PWD=" + password + ";";
    public static string GetConnectionString(string server, int port, string database, string userId, string password) => "XpoProvider=DB2;Server=" + server + ":" + port + ";Database=" + database + ";UID=" + userId + ";PWD=" + password + ";";
}

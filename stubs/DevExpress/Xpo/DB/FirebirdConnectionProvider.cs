// Stand-in for DevExpress.Xpo.DB.FirebirdConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class FirebirdConnectionProvider
{
    public static string GetConnectionString(string userId, string password, string database) => "XpoProvider=Firebird;DataSource=localhost;User=" + userId + ";Password=" + password + ";Database=" + database + ";ServerType=0;Charset=NONE";
    public static string GetConnectionString(string server, string userId, string password, string database) => "XpoProvider=Firebird;DataSource=" + server + ";User=" + userId + ";Password=" + password + ";Database=" + database + ";ServerType=0;Charset=NONE";
}

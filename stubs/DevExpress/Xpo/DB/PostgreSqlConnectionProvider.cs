// Stand-in for DevExpress.Xpo.DB.PostgreSqlConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class PostgreSqlConnectionProvider
{
    public static string GetConnectionString(string server, string userId, string password, string database) => "XpoProvider=Postgres;Server=" + server + ";User ID=" + userId + ";Password=" + password + ";Database=" + database + ";Encoding=UNICODE";
    public static string GetConnectionString(string server, int port, string userId, string password, string database) => "XpoProvider=Postgres;Server=" + server + ";Port=" + port + ";User ID=" + userId + ";Password=" + password + ";Database=" + database + ";Encoding=UNICODE";
}

// Stand-in for DevExpress.Xpo.DB.HanaConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class HanaConnectionProvider
{
    public static string GetConnectionString(string server, int port, string userId, string password, string database) => "XpoProvider=Hana;Server=" + server + ":" + port + ";UserID=" + userId + ";Password=" + password + ";Current Schema=" + database + ";";
}

// Stand-in for DevExpress.Xpo.DB.AsaConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class AsaConnectionProvider
{
    public static string GetConnectionString(string server, string database, string userId, string password) => "XpoProvider=Asa;Eng=" + server + ";Dbn=" + database + ";Uid=" + userId + ";Pwd=" + password + ";";
}

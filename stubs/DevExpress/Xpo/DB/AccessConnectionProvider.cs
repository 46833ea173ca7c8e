// Stand-in for DevExpress.Xpo.DB.AccessConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class AccessConnectionProvider
{
    public static string GetConnectionString(string database) => "XpoProvider=MSAccess;Provider=Microsoft.Jet.OLEDB.4.0;Mode=Share Deny None;Data Source=" + database + ";";
}

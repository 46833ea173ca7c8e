// Stand-in for DevExpress.Xpo.DB.AdvantageConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class AdvantageConnectionProvider
{
    public static string GetConnectionString(string database, string userId, string password) => "XpoProvider=Advantage;Data Source=" + database + ";User ID=" + userId + ";Password=" + password + ";ServerType=local;TableType=ADT";
}

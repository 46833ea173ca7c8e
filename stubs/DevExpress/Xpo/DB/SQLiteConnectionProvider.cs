// Stand-in for DevExpress.Xpo.DB.SQLiteConnectionProvider (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo.DB;

public class SQLiteConnectionProvider
{
    public const string XpoProviderTypeString = "SQLite";
    public static string GetConnectionString(string database) => "XpoProvider=SQLite;Data Source=" + database;
}

// Stand-in for DevExpress.Xpo.XpoDefault (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo;

public static class XpoDefault
{
    public static IDataLayer GetDataLayer(string connectionString, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption) => new SimpleDataLayer(connectionString, autoCreateOption);
}

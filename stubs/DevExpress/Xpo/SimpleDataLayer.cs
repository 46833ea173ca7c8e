// Stand-in for DevExpress.Xpo.SimpleDataLayer (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo;

public class SimpleDataLayer : IDataLayer
{
    public SimpleDataLayer(string connectionString, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption) { ConnectionString = connectionString; AutoCreateOption = autoCreateOption; }
    public string ConnectionString { get; }
    public DevExpress.Xpo.DB.AutoCreateOption AutoCreateOption { get; }
    public void Dispose() { }
}

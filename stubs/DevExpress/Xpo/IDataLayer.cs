// Stand-in for DevExpress.Xpo.IDataLayer (DevExpress XPO, not available here): only the members this program calls.

namespace DevExpress.Xpo;

public interface IDataLayer : IDisposable
{
    string ConnectionString { get; }
}

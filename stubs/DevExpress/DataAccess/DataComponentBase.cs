// Stand-in for DevExpress.DataAccess.DataComponentBase (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess;

public abstract class DataComponentBase : IDisposable
{
    public string Name { get; set; }
    public virtual void Dispose() { }
}

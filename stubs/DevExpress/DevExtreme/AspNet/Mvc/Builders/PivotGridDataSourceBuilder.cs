// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridDataSourceBuilder{T} (DevExtreme ASP.NET MVC, not available here): only the members this program calls.
using DevExtreme.AspNet.Mvc.Factories;

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridDataSourceBuilder<T>
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    public PivotGridDataSourceBuilder<T> RemoteOperations(bool value) { Options["remoteOperations"] = value; return this; }
    /// <summary>
    /// The handler name is kept as a plain string and renders quoted, not as the function reference
    /// DevExtreme writes.
    /// </summary>
    public PivotGridDataSourceBuilder<T> OnLoadError(string handler) { Options["onLoadError"] = handler; return this; }
    public PivotGridDataSourceBuilder<T> Store(Func<DataSourceFactory, object> configure) { Options["store"] = configure?.Invoke(new DataSourceFactory()); return this; }
    public PivotGridDataSourceBuilder<T> Fields(Action<CollectionFactory<PivotGridDataSourceFieldBuilder<T>>> configure)
    {
        var factory = new CollectionFactory<PivotGridDataSourceFieldBuilder<T>>();
        configure?.Invoke(factory);
        Options["fields"] = factory.Items.Select(i => i.Options).ToList();
        return this;
    }
}

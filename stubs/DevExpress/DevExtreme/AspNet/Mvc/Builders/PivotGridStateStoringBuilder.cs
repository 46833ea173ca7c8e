// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridStateStoringBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridStateStoringBuilder
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    /// <summary>
    /// The name is kept as a plain string and renders quoted, unlike DevExtreme's function
    /// reference.
    /// </summary>
    public PivotGridStateStoringBuilder CustomSave(string value) { Options["customSave"] = value; return this; }
    public PivotGridStateStoringBuilder CustomLoad(string value) { Options["customLoad"] = value; return this; }
    public PivotGridStateStoringBuilder Type(StateStoringType value) { Options["type"] = value; return this; }
    public PivotGridStateStoringBuilder Enabled(bool value) { Options["enabled"] = value; return this; }
    public PivotGridStateStoringBuilder StorageKey(string value) { Options["storageKey"] = value; return this; }
}

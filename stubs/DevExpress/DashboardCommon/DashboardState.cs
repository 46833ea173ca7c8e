// Stand-in for DevExpress.DashboardCommon.DashboardState (DevExpress Dashboard, not available here): only the members this program calls.
using Newtonsoft.Json.Linq;

namespace DevExpress.DashboardCommon;

/// <summary>
/// Keeps properties other than Parameters as raw JSON; parameters read back have a null Type, and a
/// duplicated name writes only its last value.
/// </summary>
public class DashboardState
{
    public List<DashboardParameterState> Parameters { get; } = new List<DashboardParameterState>();
    internal JObject Other { get; set; } = new JObject();

    internal string ToJson()
    {
        var o = new JObject(Other.Properties().Where(p => p.Name != "Parameters").Select(p => new JProperty(p.Name, p.Value.DeepClone())));
        if (Parameters.Count > 0)
            o["Parameters"] = new JObject(Parameters.Where(p => p.Name != null).GroupBy(p => p.Name).Select(g => new JProperty(g.Key, g.Last().Value == null ? JValue.CreateNull() : JToken.FromObject(g.Last().Value))));
        return o.ToString(Newtonsoft.Json.Formatting.None);
    }

    internal void FromJson(string json)
    {
        Parameters.Clear();
        Other = new JObject();
        if (string.IsNullOrWhiteSpace(json)) return;
        var o = JObject.Parse(json);
        foreach (var p in o.Properties())
        {
            if (p.Name != "Parameters") { Other[p.Name] = p.Value.DeepClone(); continue; }
            if (p.Value is JObject po)
                foreach (var pp in po.Properties()) Parameters.Add(new DashboardParameterState(pp.Name, ToValue(pp.Value), null));
            else if (p.Value is JArray pa)
                foreach (var item in pa.OfType<JObject>()) Parameters.Add(new DashboardParameterState((string)item["Name"], ToValue(item["Value"]), null));
        }
    }

    static object ToValue(JToken t) => t switch
    {
        null => null,
        JValue v => v.Value,
        JArray a => a.Select(ToValue).ToArray(),
        _ => t.ToString(Newtonsoft.Json.Formatting.None)
    };
}

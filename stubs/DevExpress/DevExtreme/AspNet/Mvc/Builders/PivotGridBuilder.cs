// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridBuilder{T} (DevExtreme ASP.NET MVC, not available here): keeps the options set on it and renders the
// widget's element and its client initialisation (options as JSON), as DevExtreme's helpers do, without the client library.
using System.Collections;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridBuilder<T> : IHtmlContent
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    string id = "pivotgrid";
    public PivotGridBuilder<T> ID(string value) { id = value; return this; }
    public PivotGridBuilder<T> FieldChooser(Action<PivotGridFieldChooserBuilder> configure) { var b = new PivotGridFieldChooserBuilder(); configure?.Invoke(b); Options["fieldChooser"] = b.Options; return this; }
    public PivotGridBuilder<T> FieldPanel(Action<PivotGridFieldPanelBuilder> configure) { var b = new PivotGridFieldPanelBuilder(); configure?.Invoke(b); Options["fieldPanel"] = b.Options; return this; }
    public PivotGridBuilder<T> StateStoring(Action<PivotGridStateStoringBuilder> configure) { var b = new PivotGridStateStoringBuilder(); configure?.Invoke(b); Options["stateStoring"] = b.Options; return this; }
    public PivotGridBuilder<T> DataSource(Action<PivotGridDataSourceBuilder<T>> configure) { var b = new PivotGridDataSourceBuilder<T>(); configure?.Invoke(b); Options["dataSource"] = b.Options; return this; }

    public void WriteTo(TextWriter writer, HtmlEncoder encoder)
    {
        writer.Write("<div id=\"" + encoder.Encode(id) + "\"></div>");
        writer.Write("<script>DevExpress.utils.readyCallbacks.add(function(){$(\"#" + id + "\").dxPivotGrid(" + Json(ToJson(Options)) + ");});</script>");
    }

    // Strings are written with <, > and & escaped, so no text of the data can close the script element.
    static string Json(JToken token)
    {
        using var text = new StringWriter();
        using (var json = new JsonTextWriter(text) { StringEscapeHandling = StringEscapeHandling.EscapeHtml })
            token.WriteTo(json);
        return text.ToString();
    }

    /// <summary>
    /// A string always becomes a quoted JSON string here, so handler names kept as strings by the
    /// other builders reach the client as text, while DevExtreme's helpers emit them as function
    /// references.
    /// </summary>
    static JToken ToJson(object value) => value switch
    {
        null => JValue.CreateNull(),
        JS js => new JRaw(js.Expression),
        Enum e => new JValue(char.ToLowerInvariant(e.ToString()[0]) + e.ToString().Substring(1)),
        string or bool or int or long or double or decimal => new JValue(value),
        IDictionary<string, object> d => new JObject(d.Select(p => new JProperty(p.Key, ToJson(p.Value)))),
        MvcDataSourceBuilder m => ToJson(m.Options),
        IEnumerable list => new JArray(list.Cast<object>().Select(ToJson)),
        _ => new JObject(value.GetType().GetProperties().Select(p => new JProperty(p.Name, ToJson(p.GetValue(value))))),
    };
}

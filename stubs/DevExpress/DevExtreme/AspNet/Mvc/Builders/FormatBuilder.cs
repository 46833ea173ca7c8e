// Stand-in for DevExtreme.AspNet.Mvc.Builders.FormatBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class FormatBuilder
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    public FormatBuilder Type(Format value) { Options["type"] = value; return this; }
    public FormatBuilder Type(FormatType value) { Options["type"] = value; return this; }
    public FormatBuilder Currency(string value) { Options["currency"] = value; return this; }
    public FormatBuilder Precision(int value) { Options["precision"] = value; return this; }
}

// Stand-in for DevExtreme.AspNet.Mvc.JS (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public class JS
{
    public JS(string expression) { Expression = expression; }
    public string Expression { get; }
    public override string ToString() => Expression;
}

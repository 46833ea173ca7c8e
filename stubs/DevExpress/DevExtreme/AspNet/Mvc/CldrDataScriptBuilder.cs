// Stand-in for DevExtreme.AspNet.Mvc.CldrDataScriptBuilder (DevExtreme ASP.NET MVC, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;

namespace DevExtreme.AspNet.Mvc;

public class CldrDataScriptBuilder
{
    readonly List<string> locales = new List<string>();
    public CldrDataScriptBuilder UseLocales(params string[] names) { locales.AddRange(names); return this; }
    public ContentResult Build() => new ContentResult
    {
        ContentType = "application/javascript",
        Content = "/* DevExtreme stand-in: no CLDR data; locales " + string.Join(", ", locales) + " */"
    };
}

// Stand-in for DevExtreme.AspNet.Mvc.HtmlHelperExtensions (DevExtreme ASP.NET MVC, not available here): Html.DevExtreme(), the entry of the widget builders the views call.
using DevExtreme.AspNet.Mvc.Factories;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc;

public static class HtmlHelperExtensions
{
    public static WidgetFactory DevExtreme(this IHtmlHelper html) => new WidgetFactory();
}

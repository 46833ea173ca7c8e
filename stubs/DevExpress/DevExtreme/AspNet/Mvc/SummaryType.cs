// Stand-in for DevExtreme.AspNet.Mvc.SummaryType (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum SummaryType
{
    Avg, Count, Custom, Max, Min, Sum
}

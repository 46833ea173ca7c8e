// Stand-in for DevExtreme.AspNet.Mvc.PivotGridArea (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum PivotGridArea
{
    Column, Data, Filter, Row
}

// Stand-in for DevExtreme.AspNet.Mvc.PivotGridDataType (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum PivotGridDataType
{
    Date, Number, String
}

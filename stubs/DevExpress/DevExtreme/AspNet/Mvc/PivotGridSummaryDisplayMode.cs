// Stand-in for DevExtreme.AspNet.Mvc.PivotGridSummaryDisplayMode (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum PivotGridSummaryDisplayMode
{
    AbsoluteVariation, PercentOfColumnGrandTotal, PercentOfColumnTotal, PercentOfGrandTotal, PercentOfRowGrandTotal, PercentOfRowTotal, PercentVariation
}

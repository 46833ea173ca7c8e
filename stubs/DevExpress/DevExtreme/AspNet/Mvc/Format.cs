// Stand-in for DevExtreme.AspNet.Mvc.Format (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc;

public enum Format
{
    Currency, FixedPoint, Percent, Decimal, Exponential, LargeNumber, Thousands, Millions, Billions, Trillions
}

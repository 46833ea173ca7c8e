// Stand-in for DevExtreme.AspNet.Data.SummaryInfo (DevExtreme ASP.NET Data, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Data;

public class SummaryInfo
{
    public string Selector { get; set; }
    public string SummaryType { get; set; }
}

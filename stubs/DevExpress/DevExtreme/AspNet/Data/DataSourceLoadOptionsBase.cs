// Stand-in for DevExtreme.AspNet.Data.DataSourceLoadOptionsBase (DevExtreme ASP.NET Data, not available here): only the members this program calls.
using System.Collections;

namespace DevExtreme.AspNet.Data;

public class DataSourceLoadOptionsBase
{
    public bool RequireTotalCount { get; set; }
    public bool RequireGroupCount { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }
    public SortingInfo[] Sort { get; set; }
    public GroupingInfo[] Group { get; set; }
    public IList Filter { get; set; }
    public SummaryInfo[] TotalSummary { get; set; }
    public SummaryInfo[] GroupSummary { get; set; }
    public string[] Select { get; set; }
}

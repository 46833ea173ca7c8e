// Stand-in for DevExtreme.AspNet.Data.GroupingInfo (DevExtreme ASP.NET Data, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Data;

public class GroupingInfo : SortingInfo
{
    public string GroupInterval { get; set; }
    public bool? IsExpanded { get; set; }
}

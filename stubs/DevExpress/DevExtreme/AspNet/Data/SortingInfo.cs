// Stand-in for DevExtreme.AspNet.Data.SortingInfo (DevExtreme ASP.NET Data, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Data;

public class SortingInfo
{
    public string Selector { get; set; }
    public bool Desc { get; set; }
}

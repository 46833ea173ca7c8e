// Stand-in for DevExtreme.AspNet.Data.ResponseModel.LoadResult (DevExtreme ASP.NET Data, not available here): only the members this program calls.
using System.Collections;

namespace DevExtreme.AspNet.Data.ResponseModel;

public class LoadResult
{
    public IEnumerable data { get; set; }
    public int totalCount { get; set; } = -1;
    public int groupCount { get; set; } = -1;
    public object[] summary { get; set; }
}

// Stand-in for DevExtreme.AspNet.Data.ResponseModel.Group (DevExtreme ASP.NET Data, not available here): only the members this program calls.
using System.Collections;

namespace DevExtreme.AspNet.Data.ResponseModel;

public class Group
{
    public object key { get; set; }
    public IList items { get; set; }
    public int? count { get; set; }
    public object[] summary { get; set; }
}

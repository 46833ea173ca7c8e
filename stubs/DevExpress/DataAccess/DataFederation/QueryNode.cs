// Stand-in for DevExpress.DataAccess.DataFederation.QueryNode (DevExpress Data Access, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DataAccess.DataFederation;

public abstract class QueryNode
{
    public string Alias { get; set; }
    internal abstract XElement ToXml();
}

// Stand-in for DevExpress.DataAccess.DataFederation.SelectNode (DevExpress Data Access, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DataAccess.DataFederation;

public class SelectNode : QueryNode
{
    public Source Root { get; set; }
    public bool AllColumns { get; set; }
    internal override XElement ToXml() => new XElement("Query", new XAttribute("Alias", Alias ?? ""), new XAttribute("QueryType", "SelectNode"), new XAttribute("Source", Root?.Name ?? ""));
}

// Stand-in for DevExpress.DataAccess.DataFederation.UnionNode (DevExpress Data Access, not available here): only the members this program calls.
using System.Xml.Linq;

namespace DevExpress.DataAccess.DataFederation;

public class UnionNode : QueryNode
{
    public List<QueryNode> Queries { get; } = new List<QueryNode>();
    public bool UnionAll { get; set; } = true;
    internal override XElement ToXml() => new XElement("Query", new XAttribute("Alias", Alias ?? ""), new XAttribute("QueryType", "UnionNode"), Queries.Select(q => q.ToXml()));
}

// Stand-in for DevExpress.DataAccess.DataFederation.UnionNodeBuilder (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.DataFederation;

public class UnionNodeBuilder
{
    readonly UnionNode node = new UnionNode();
    internal UnionNodeBuilder(QueryNode first, QueryNode second) { node.Queries.Add(first); node.Queries.Add(second); }
    public UnionNodeBuilder And(QueryNode query) { node.Queries.Add(query); return this; }
    public UnionNode Build(string alias) { node.Alias = alias; return node; }
}

// Stand-in for DevExpress.DataAccess.DataFederation.QueryBuildingExtensions (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.DataFederation;

public static class QueryBuildingExtensions
{
    public static SelectNodeBuilder From(this Source source) => new SelectNodeBuilder(source);
    public static UnionNodeBuilder UnionAll(this QueryNode first, QueryNode second) => new UnionNodeBuilder(first, second);
}

// Stand-in for DevExpress.DataAccess.DataFederation.SelectNodeBuilder (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.DataFederation;

public class SelectNodeBuilder
{
    readonly SelectNode node = new SelectNode();
    internal SelectNodeBuilder(Source source) { node.Root = source; }
    public SelectNodeBuilder SelectAllColumns() { node.AllColumns = true; return this; }
    public SelectNode Build(string alias) { node.Alias = alias; return node; }
}

// Stand-in for DevExpress.DataAccess.DataFederation.Source (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.DataFederation;

public class Source
{
    public Source(string name, object dataSource, string dataMember) { Name = name; DataSource = dataSource; DataMember = dataMember; }
    public string Name { get; set; }
    public object DataSource { get; set; }
    public string DataMember { get; set; }
}

// Stand-in for DevExpress.DataAccess.MongoDB.MongoDBQuery (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.MongoDB;

public class MongoDBQuery
{
    public string DatabaseName { get; set; }
    public string CollectionName { get; set; }
    public string Alias { get; set; }
    public string FilterString { get; set; }
}

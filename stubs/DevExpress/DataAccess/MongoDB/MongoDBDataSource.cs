// Stand-in for DevExpress.DataAccess.MongoDB.MongoDBDataSource (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.MongoDB;

public class MongoDBDataSource : DevExpress.DataAccess.DataComponentBase
{
    public MongoDBDataSource() { }
    public MongoDBDataSource(MongoDBConnectionParameters connectionParameters) { ConnectionParameters = connectionParameters; }
    public MongoDBConnectionParameters ConnectionParameters { get; set; }
    public List<MongoDBQuery> Queries { get; } = new List<MongoDBQuery>();
    public void Fill() => throw new NotSupportedException("MongoDB is not supported by the DevExpress stand-in.");
}

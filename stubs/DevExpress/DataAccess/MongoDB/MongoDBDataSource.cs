// Stand-in for DevExpress.DataAccess.MongoDB.MongoDBDataSource (DevExpress Data Access, not available here): only the members this program calls.
using System.Data;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;

namespace DevExpress.DataAccess.MongoDB;

public class MongoDBDataSource : DevExpress.DataAccess.DataComponentBase
{
    public MongoDBDataSource() { }
    public MongoDBDataSource(MongoDBConnectionParameters connectionParameters) { ConnectionParameters = connectionParameters; }
    public MongoDBConnectionParameters ConnectionParameters { get; set; }
    public List<MongoDBQuery> Queries { get; } = new List<MongoDBQuery>();
    // The documents Fill read: one table per query (named by its alias, else its collection), a column per field.
    internal ResultSet Result { get; } = new ResultSet();

    /// <summary>Reads each queried collection through the served MongoDB driver.</summary>
    public void Fill()
    {
        var p = ConnectionParameters;
        var settings = new MongoClientSettings { Scheme = p.IsSRV ? ConnectionStringScheme.MongoDBPlusSrv : ConnectionStringScheme.MongoDB, Server = new MongoServerAddress(p.HostName, p.Port) };
        if (p.AuthenticationInfo?.OfType<MongoDBPasswordAuthenticationInfo>().FirstOrDefault() is { } auth)
            settings.Credential = MongoCredential.CreateCredential(auth.AuthenticationDatabase ?? "admin", auth.Username, auth.Password);
        using var client = new MongoClient(settings);
        Result.Clear();
        foreach (var query in Queries)
        {
            var documents = client.GetDatabase(query.DatabaseName).GetCollection<BsonDocument>(query.CollectionName).Find(FilterDefinition<BsonDocument>.Empty).ToList();
            var table = new DataTable(query.Alias ?? query.CollectionName);
            foreach (var name in documents.SelectMany(d => d.Names).Distinct()) table.Columns.Add(name, typeof(object));
            foreach (var d in documents)
                table.Rows.Add(table.Columns.Cast<DataColumn>().Select(c => d.TryGetValue(c.ColumnName, out var v) ? BsonTypeMapper.MapToDotNetValue(v) ?? DBNull.Value : DBNull.Value).ToArray());
            Result.Add(new ResultTable(table.TableName, table));
        }
    }
}

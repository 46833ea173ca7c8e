// Stand-in for DevExpress.DataAccess.Sql.SqlDataSource (DevExpress Data Access, not available here): only the members this program calls.
using System.Data;
using System.Xml.Linq;
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess.Sql;

public class SqlDataSource : DevExpress.DataAccess.DataComponentBase
{
    public SqlDataSource() { }
    public SqlDataSource(string connectionName) { ConnectionName = connectionName; }
    public SqlDataSource(DataConnectionParametersBase connectionParameters) { ConnectionParameters = connectionParameters; }
    public SqlDataSource(string connectionName, DataConnectionParametersBase connectionParameters) { ConnectionName = connectionName; ConnectionParameters = connectionParameters; }

    public event ConfigureDataConnectionEventHandler ConfigureDataConnection;
    public event DevExpress.DataAccess.ValidateCustomSqlQueryEventHandler ValidateCustomSqlQuery;

    /// <summary>
    /// A named connection is not looked up in application configuration here, as the library does,
    /// so Fill throws unless parameters, a connection string or a ConfigureDataConnection handler
    /// supply one.
    /// </summary>
    public string ConnectionName { get => Connection.Name; set => Connection.Name = value; }
    public DataConnectionParametersBase ConnectionParameters { get => Connection.ConnectionParameters; set => Connection.ConnectionParameters = value; }
    public SqlDataConnection Connection { get; set; } = new SqlDataConnection();
    public SqlQueryCollection Queries { get; } = new SqlQueryCollection();
    public SqlDataSourceConnectionOptions ConnectionOptions { get; } = new SqlDataSourceConnectionOptions();
    public string ResultSchemaSerializable { get; set; }
    public ResultSet Result { get; } = new ResultSet();

    /// <summary>
    /// Runs and loads every query in full here, whereas the library's RebuildResultSchema retrieves
    /// only the result schema.
    /// </summary>
    public void RebuildResultSchema() => Fill();

    public void Fill()
    {
        var args = new ConfigureDataConnectionEventArgs(ConnectionName, ConnectionParameters);
        OnConfigureDataConnection(args);
        string connectionString = ToSqliteConnectionString(args.ConnectionParameters, Connection.ConnectionString);
        Result.Clear();
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
        connection.Open();
        foreach (var query in Queries)
        {
            if (query is CustomSqlQuery custom && ValidateCustomSqlQuery != null)
            {
                var v = new DevExpress.DataAccess.ValidateCustomSqlQueryEventArgs(custom);
                ValidateCustomSqlQuery(this, v);
                if (!v.Valid) throw new InvalidOperationException(v.ExceptionMessage ?? "Custom SQL query is not valid.");
            }
            using var command = connection.CreateCommand();
            command.CommandText = query.GetSql();
            if (ConnectionOptions.DbCommandTimeout.HasValue) command.CommandTimeout = ConnectionOptions.DbCommandTimeout.Value;
            foreach (var p in query.Parameters)
                command.Parameters.AddWithValue(p.Name.StartsWith("@") || p.Name.StartsWith("$") ? p.Name : "@" + p.Name, p.Value ?? DBNull.Value);
            var table = new DataTable(query.Name);
            using (var reader = command.ExecuteReader()) table.Load(reader);
            Result.Add(new ResultTable(query.Name, table));
        }
    }

    protected virtual void OnConfigureDataConnection(ConfigureDataConnectionEventArgs e) => ConfigureDataConnection?.Invoke(this, e);

    /// <summary>
    /// Only SQLite is read here: other parameter types and non-SQLite XpoProvider strings throw,
    /// unlike the library, which connects through each provider it supports.
    /// </summary>
    internal static string ToSqliteConnectionString(DataConnectionParametersBase parameters, string fallback)
    {
        switch (parameters)
        {
            case SQLiteConnectionParameters sqlite:
                return "Data Source=" + sqlite.FileName + (string.IsNullOrEmpty(sqlite.Password) ? "" : ";Password=" + sqlite.Password);
            case CustomStringConnectionParameters custom:
                return StripXpoProvider(custom.ConnectionString);
            case null when !string.IsNullOrEmpty(fallback):
                return StripXpoProvider(fallback);
            case null:
                throw new NotSupportedException("The DevExpress stand-in needs connection parameters to read rows.");
            default:
                throw new NotSupportedException("The DevExpress stand-in reads rows only from SQLite; " + parameters.GetType().Name + " is not supported.");
        }
    }

    static string StripXpoProvider(string connectionString)
    {
        var parts = (connectionString ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        var provider = parts.Select(p => p.Split('=', 2)).FirstOrDefault(kv => kv[0].Trim().Equals("XpoProvider", StringComparison.OrdinalIgnoreCase));
        if (provider != null && provider.Length > 1 && !provider[1].Trim().Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("The DevExpress stand-in reads rows only from SQLite; XpoProvider=" + provider[1].Trim() + " is not supported.");
        var kept = parts.Where(p => !p.Split('=', 2)[0].Trim().Equals("XpoProvider", StringComparison.OrdinalIgnoreCase))
            .Where(p => IsSqliteKeyword(p.Split('=', 2)[0].Trim()));
        return string.Join(";", kept.Select(p => p.Trim()));
    }

    static bool IsSqliteKeyword(string key)
    {
        string k = key.Replace(" ", "").ToLowerInvariant();
        return k is "datasource" or "filename" or "mode" or "cache" or "password" or "foreignkeys" or "recursivetriggers" or "defaulttimeout" or "pooling";
    }

    public XElement SaveToXml()
    {
        var e = new XElement("SqlDataSource", new XAttribute("Name", Name ?? ""));
        WriteXml(e);
        return e;
    }

    public void LoadFromXml(XElement element) => ReadXml(element);

    internal void WriteXml(XElement e)
    {
        var conn = new XElement("Connection", new XAttribute("Name", ConnectionName ?? ""));
        // Parameter types other than these two are saved only as FromAppConfig, losing their
        // values, whereas the library stores each provider's parameters in the XML.
        if (ConnectionParameters is CustomStringConnectionParameters cs) conn.Add(new XAttribute("ConnectionString", cs.ConnectionString ?? ""));
        else if (ConnectionParameters is SQLiteConnectionParameters sl) conn.Add(new XAttribute("ConnectionString", "XpoProvider=SQLite;Data Source=" + sl.FileName));
        else conn.Add(new XAttribute("FromAppConfig", "true"));
        e.Add(conn);
        foreach (var q in Queries)
        {
            switch (q)
            {
                case CustomSqlQuery c:
                    e.Add(new XElement("Query", new XAttribute("Type", "CustomSqlQuery"), new XAttribute("Name", c.Name ?? ""), new XElement("Sql", c.Sql ?? "")));
                    break;
                case StoredProcQuery sp:
                    e.Add(new XElement("Query", new XAttribute("Type", "StoredProcQuery"), new XAttribute("Name", sp.Name ?? ""),
                        new XElement("ProcName", sp.StoredProcName ?? ""),
                        sp.Parameters.Select(p => new XElement("Parameter", new XAttribute("Name", p.Name ?? ""), new XAttribute("Type", p.Type?.FullName ?? "System.String"), p.Value?.ToString() ?? ""))));
                    break;
                case SelectQuery s:
                    e.Add(new XElement("Query", new XAttribute("Type", "SelectQuery"), new XAttribute("Name", s.Name ?? ""),
                        new XElement("Tables", new XElement("Table", new XAttribute("Name", s.TableName ?? ""))),
                        new XElement("Columns", s.Columns.Select(c => new XElement("Column", new XAttribute("Name", c))))));
                    break;
            }
        }
        if (ResultSchemaSerializable != null) e.Add(new XElement("ResultSchema", ResultSchemaSerializable));
    }

    internal void ReadXml(XElement e)
    {
        if (e == null) return;
        Name = (string)e.Attribute("Name") ?? Name;
        var conn = e.Element("Connection");
        if (conn != null)
        {
            ConnectionName = (string)conn.Attribute("Name");
            var cs = (string)conn.Attribute("ConnectionString");
            if (cs != null) ConnectionParameters = new CustomStringConnectionParameters(cs);
        }
        Queries.Clear();
        foreach (var q in e.Elements("Query"))
        {
            string type = (string)q.Attribute("Type");
            string name = (string)q.Attribute("Name");
            if (type == "StoredProcQuery")
            {
                var sp = new StoredProcQuery(name, (string)q.Element("ProcName"));
                foreach (var p in q.Elements("Parameter"))
                    sp.Parameters.Add(new QueryParameter((string)p.Attribute("Name"), Type.GetType((string)p.Attribute("Type") ?? "System.String") ?? typeof(string), p.Value));
                Queries.Add(sp);
            }
            else if (type == "SelectQuery")
            {
                var s = new SelectQuery { Name = name, TableName = (string)q.Element("Tables")?.Element("Table")?.Attribute("Name") };
                var cols = q.Element("Columns");
                if (cols != null) s.Columns.AddRange(cols.Elements("Column").Select(c => (string)c.Attribute("Name")).Where(c => c != null && c != "*"));
                Queries.Add(s);
            }
            else
            {
                Queries.Add(new CustomSqlQuery(name, (string)q.Element("Sql")));
            }
        }
        var rs = e.Element("ResultSchema");
        if (rs != null) ResultSchemaSerializable = rs.HasElements ? string.Concat(rs.Nodes()) : rs.Value;
    }
}

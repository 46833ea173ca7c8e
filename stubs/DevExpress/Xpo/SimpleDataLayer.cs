// Stand-in for DevExpress.Xpo.SimpleDataLayer (DevExpress XPO, not available here): only the members this program calls.

using System.Data.Common;

namespace DevExpress.Xpo;

public class SimpleDataLayer : IDataLayer
{
    /// <summary>
    /// As XPO does when it makes a data layer, the connection is opened once (through the served
    /// ADO.NET provider that the connection string's XpoProvider names, or that its keywords imply)
    /// and a SQLite file's schema read, so a wrong server, user, password or file fails here. A named
    /// provider that no served package stands for (DB2, Hana, …) is refused with its name.
    /// </summary>
    public SimpleDataLayer(string connectionString, DevExpress.Xpo.DB.AutoCreateOption autoCreateOption)
    {
        ConnectionString = connectionString;
        AutoCreateOption = autoCreateOption;
        using var connection = OpenConnection(connectionString);
    }
    public string ConnectionString { get; }
    public DevExpress.Xpo.DB.AutoCreateOption AutoCreateOption { get; }
    public void Dispose() { }

    internal static DbConnection OpenConnection(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
        string provider = builder.TryGetValue("XpoProvider", out var p) ? p?.ToString() ?? "" : "";
        builder.Remove("XpoProvider");
        DbConnection connection;
        switch (provider.ToLowerInvariant())
        {
            case "postgres":
                builder.Remove("Encoding");
                connection = new Npgsql.NpgsqlConnection(builder.ConnectionString);
                break;
            case "sqlite":
                connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ConnectionString);
                break;
            case "mysql":
                connection = new MySql.Data.MySqlClient.MySqlConnection(builder.ConnectionString);
                break;
            case "mssqlserver":
                connection = new Microsoft.Data.SqlClient.SqlConnection(builder.ConnectionString);
                break;
            case "firebird":
                connection = new FirebirdSql.Data.FirebirdClient.FbConnection(builder.ConnectionString);
                break;
            case "odpmanaged":
            case "oracle":
                connection = new Oracle.ManagedDataAccess.Client.OracleConnection(builder.ConnectionString);
                break;
            case "":
                connection = Implied(builder.ConnectionString);
                break;
            default:
                throw new NotSupportedException("XpoProvider " + provider + ": this stand-in has no driver to open it.");
        }
        try
        {
            connection.Open();
            if (connection is Microsoft.Data.Sqlite.SqliteConnection)
            {
                using var schema = connection.CreateCommand();
                schema.CommandText = "select count(*) from sqlite_master";
                schema.ExecuteScalar();
            }
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A string with no XpoProvider is opened by the first served provider whose builder takes
    /// every one of its keywords: SQLite, SQL Server, PostgreSQL, MySQL, Oracle, then Firebird
    /// (whose builder takes any keyword).
    /// </summary>
    static DbConnection Implied(string connectionString)
    {
        Func<string, DbConnection>[] providers =
        {
            s => new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(s).ConnectionString),
            s => new Microsoft.Data.SqlClient.SqlConnection(new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(s).ConnectionString),
            s => new Npgsql.NpgsqlConnection(new Npgsql.NpgsqlConnectionStringBuilder(s).ConnectionString),
            s => new MySql.Data.MySqlClient.MySqlConnection(new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(s).ConnectionString),
            s => new Oracle.ManagedDataAccess.Client.OracleConnection(new Oracle.ManagedDataAccess.Client.OracleConnectionStringBuilder(s).ConnectionString),
        };
        foreach (var make in providers)
        {
            try { return make(connectionString); }
            catch (Exception) { /* a keyword this provider does not take: the next one is tried */ }
        }
        return new FirebirdSql.Data.FirebirdClient.FbConnection(connectionString);
    }
}

// Stand-in for DevExpress.Xpo.SimpleDataLayer (DevExpress XPO, not available here): only the members this program calls.

using System.Data.Common;

namespace DevExpress.Xpo;

public class SimpleDataLayer : IDataLayer
{
    /// <summary>
    /// As XPO does when it makes a data layer, the connection is opened once (through the served
    /// ADO.NET provider that the connection string's XpoProvider names), so a wrong server, user
    /// or password fails here. An unknown provider is not checked.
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
            default:
                return null;
        }
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
}

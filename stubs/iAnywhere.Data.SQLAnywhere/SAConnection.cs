// Stand-in for iAnywhere.Data.SQLAnywhere.SAConnection (SAP SQL Anywhere, not available here): a connection whose
// server can't be had, so opening it fails with a clear message.
using System.Data;
using System.Data.Common;

namespace iAnywhere.Data.SQLAnywhere;

public class SAConnection : DbConnection
{
    private ConnectionState state = ConnectionState.Closed;

    public SAConnection() { }

    public SAConnection(string connectionString) => ConnectionString = connectionString;

    public override string ConnectionString { get; set; }
    public override string Database => "";
    public override string DataSource => "";
    public override string ServerVersion => "";
    public override ConnectionState State => state;

    public override void Open() =>
        throw new InvalidOperationException("SQL Anywhere não está disponível neste servidor: a conexão não pode ser aberta.");

    public override void Close() => state = ConnectionState.Closed;

    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    protected override DbCommand CreateDbCommand() => new SACommand { Connection = this };
}

// Stand-in for iAnywhere.Data.SQLAnywhere.SACommand (SAP SQL Anywhere, not available here): runs only on an open
// SAConnection, which this stand-in never has.
using System.Data;
using System.Data.Common;

namespace iAnywhere.Data.SQLAnywhere;

/// <summary>
/// Every execute call throws InvalidOperationException, whatever the connection's state; Cancel and
/// Prepare do nothing.
/// </summary>
public class SACommand : DbCommand
{
    public SACommand() { }

    public SACommand(string commandText, SAConnection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }

    public override string CommandText { get; set; }
    public override int CommandTimeout { get; set; }
    public override CommandType CommandType { get; set; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    protected override DbConnection DbConnection { get; set; }
    /// <summary>
    /// Parameters throw NotSupportedException here, unlike the real provider, which accepts them.
    /// </summary>
    protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
    protected override DbTransaction DbTransaction { get; set; }

    public new SADataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new SADataReader ExecuteReader(CommandBehavior behavior) => (SADataReader)ExecuteDbDataReader(behavior);

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw NotOpen();

    public override int ExecuteNonQuery() => throw NotOpen();

    public override object ExecuteScalar() => throw NotOpen();

    public override void Cancel() { }

    public override void Prepare() { }

    protected override DbParameter CreateDbParameter() => throw new NotSupportedException();

    private InvalidOperationException NotOpen() =>
        new InvalidOperationException("A conexão SQL Anywhere não está aberta.");
}

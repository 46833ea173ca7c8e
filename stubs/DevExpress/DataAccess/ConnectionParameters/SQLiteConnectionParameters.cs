// Stand-in for DevExpress.DataAccess.ConnectionParameters.SQLiteConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class SQLiteConnectionParameters : DataConnectionParametersBase
{
    public SQLiteConnectionParameters() { }
    public SQLiteConnectionParameters(string fileName, string password) { FileName = fileName; Password = password; }
    public string FileName { get; set; }
    public string Password { get; set; }
}

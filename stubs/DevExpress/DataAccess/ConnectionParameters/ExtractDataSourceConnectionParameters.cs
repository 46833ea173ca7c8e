// Stand-in for DevExpress.DataAccess.ConnectionParameters.ExtractDataSourceConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class ExtractDataSourceConnectionParameters : DataConnectionParametersBase
{
    public ExtractDataSourceConnectionParameters() { }
    public ExtractDataSourceConnectionParameters(string fileName) { FileName = fileName; }
    public string FileName { get; set; }
}

// Stand-in for DevExpress.DataAccess.ConnectionParameters.ExcelDataSourceConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class ExcelDataSourceConnectionParameters : DataConnectionParametersBase
{
    public ExcelDataSourceConnectionParameters() { }
    public ExcelDataSourceConnectionParameters(string fileName) { FileName = fileName; }
    public string FileName { get; set; }
}

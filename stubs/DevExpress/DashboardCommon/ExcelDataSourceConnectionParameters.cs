// Stand-in for DevExpress.DashboardCommon.ExcelDataSourceConnectionParameters (DevExpress Dashboard, not available here): only the members this program calls.

using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DashboardCommon;

public class ExcelDataSourceConnectionParameters : DataConnectionParametersBase
{
    public ExcelDataSourceConnectionParameters() { }
    public ExcelDataSourceConnectionParameters(string fileName) { FileName = fileName; }
    public string FileName { get; set; }
}

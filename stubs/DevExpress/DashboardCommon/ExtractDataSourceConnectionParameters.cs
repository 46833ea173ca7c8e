// Stand-in for DevExpress.DashboardCommon.ExtractDataSourceConnectionParameters (DevExpress Dashboard, not available here): only the members this program calls.

using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DashboardCommon;

public class ExtractDataSourceConnectionParameters : DataConnectionParametersBase
{
    public ExtractDataSourceConnectionParameters() { }
    public ExtractDataSourceConnectionParameters(string fileName) { FileName = fileName; }
    public string FileName { get; set; }
}

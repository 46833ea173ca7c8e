// Stand-in for DevExpress.DataAccess.DataConnectionBase (DevExpress Data Access, not available here): only the members this program calls.
using DevExpress.DataAccess.ConnectionParameters;

namespace DevExpress.DataAccess;

public abstract class DataConnectionBase
{
    public string Name { get; set; }
    public string ConnectionString { get; set; }
    public DataConnectionParametersBase ConnectionParameters { get; set; }
}

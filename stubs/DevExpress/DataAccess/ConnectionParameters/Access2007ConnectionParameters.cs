// Stand-in for DevExpress.DataAccess.ConnectionParameters.Access2007ConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class Access2007ConnectionParameters : DataConnectionParametersBase
{
    public string FileName { get; set; }
    public string Password { get; set; }
}

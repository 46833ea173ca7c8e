// Stand-in for DevExpress.DataAccess.ConnectionParameters.BigQueryConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class BigQueryConnectionParameters : DataConnectionParametersBase
{
    public BigQueryAuthorizationType AuthorizationType { get; set; }
    public string DataSetID { get; set; }
    public string Dsn { get; set; }
    public string OAuthClientID { get; set; }
    public string OAuthClientSecret { get; set; }
    public string OAuthRefreshToken { get; set; }
    public string ProjectID { get; set; }
}

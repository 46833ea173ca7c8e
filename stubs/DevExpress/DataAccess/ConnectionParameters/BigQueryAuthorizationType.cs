// Stand-in for DevExpress.DataAccess.ConnectionParameters.BigQueryAuthorizationType (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public enum BigQueryAuthorizationType
{
    OAuth, ServiceAccount, OwnOAuthCredentials
}

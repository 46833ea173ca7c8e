// Stand-in for DevExpress.DataAccess.ConnectionParameters.MongoDBAuthenticationInfo (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class MongoDBAuthenticationInfo
{
}

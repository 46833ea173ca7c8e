// Stand-in for DevExpress.DataAccess.ConnectionParameters.MongoDBPasswordAuthenticationInfo (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class MongoDBPasswordAuthenticationInfo : MongoDBAuthenticationInfo
{
    public MongoDBPasswordAuthenticationInfo(string username, string password, string authenticationDatabase) { Username = username; Password = password; AuthenticationDatabase = authenticationDatabase; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AuthenticationDatabase { get; set; }
}

// Stand-in for DevExpress.DataAccess.ConnectionParameters.MongoDBConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class MongoDBConnectionParameters : DataConnectionParametersBase
{
    public MongoDBConnectionParameters() { }
    public MongoDBConnectionParameters(string hostName, bool isSRV, int port, params MongoDBAuthenticationInfo[] authenticationInfo) { HostName = hostName; IsSRV = isSRV; Port = port; AuthenticationInfo = authenticationInfo; }
    public string HostName { get; set; }
    public bool IsSRV { get; set; }
    public int Port { get; set; }
    public MongoDBAuthenticationInfo[] AuthenticationInfo { get; set; }
}

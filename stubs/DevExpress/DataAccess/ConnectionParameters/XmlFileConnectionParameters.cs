// Stand-in for DevExpress.DataAccess.ConnectionParameters.XmlFileConnectionParameters (DevExpress Data Access, not available here): only the members this program calls.

namespace DevExpress.DataAccess.ConnectionParameters;

public class XmlFileConnectionParameters : DataConnectionParametersBase
{
    public XmlFileConnectionParameters() { }
    public XmlFileConnectionParameters(string fileName) { FileName = fileName; }
    public string FileName { get; set; }
}

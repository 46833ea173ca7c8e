// Stand-in for DevExpress.XtraReports.Parameters.ParameterCollection (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Parameters;

public class ParameterCollection : List<Parameter>
{
    public Parameter this[string name] => this.FirstOrDefault(p => p.Name == name);
}

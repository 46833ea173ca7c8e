// Stand-in for DevExpress.XtraReports.Parameters.Parameter (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Parameters;

public class Parameter
{
    public string Name { get; set; }
    public string Description { get; set; }
    public Type Type { get; set; } = typeof(string);
    public object Value { get; set; }
    public bool Visible { get; set; } = true;
}

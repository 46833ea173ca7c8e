// Stand-in for DevExpress.DashboardCommon.Measure (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class Measure : DataItem
{
    public Measure() { }
    public Measure(string dataMember) { DataMember = dataMember; }
    public Measure(string dataMember, SummaryType summaryType) { DataMember = dataMember; SummaryType = summaryType; }
    public SummaryType SummaryType { get; set; } = SummaryType.Sum;
}

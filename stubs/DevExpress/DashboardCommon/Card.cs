// Stand-in for DevExpress.DashboardCommon.Card (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class Card
{
    public Card() { }
    public Card(Measure actualValue) { ActualValue = actualValue; }
    public Measure ActualValue { get; set; }
    public Measure TargetValue { get; set; }
}

// Stand-in for DevExpress.DashboardCommon.CardDashboardItem (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CardDashboardItem : DataDashboardItem
{
    public List<Card> Cards { get; } = new List<Card>();
    public List<Dimension> SeriesDimensions { get; } = new List<Dimension>();
    internal override string XmlName => "Card";
    public override IList<Dimension> GetDimensions() => base.GetDimensions().Concat(SeriesDimensions).ToList();
    public override IList<Measure> GetMeasures() => base.GetMeasures().Concat(Cards.Select(c => c.ActualValue).Where(m => m != null)).ToList();
}

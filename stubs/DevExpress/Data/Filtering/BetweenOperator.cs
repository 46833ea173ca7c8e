// Stand-in for DevExpress.Data.Filtering.BetweenOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class BetweenOperator : CriteriaOperator
{
    public BetweenOperator() { }
    public BetweenOperator(CriteriaOperator testExpression, CriteriaOperator beginExpression, CriteriaOperator endExpression) { TestExpression = testExpression; BeginExpression = beginExpression; EndExpression = endExpression; }
    public CriteriaOperator TestExpression { get; set; }
    public CriteriaOperator BeginExpression { get; set; }
    public CriteriaOperator EndExpression { get; set; }
    public override string ToString() => Text(TestExpression) + " Between(" + Text(BeginExpression) + ", " + Text(EndExpression) + ")";
}

// Stand-in for DevExpress.Data.Filtering.CriteriaOperatorCollection (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class CriteriaOperatorCollection : List<CriteriaOperator>
{
}

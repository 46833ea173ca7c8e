// Stand-in for DevExpress.Data.Filtering.GroupOperatorType (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public enum GroupOperatorType
{
    And, Or
}

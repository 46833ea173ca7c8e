// Stand-in for DevExpress.Data.Filtering.UnaryOperatorType (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public enum UnaryOperatorType
{
    BitwiseNot, Plus, Minus, Not, IsNull
}

// Stand-in for DevExpress.Data.Filtering.BinaryOperatorType (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public enum BinaryOperatorType
{
    Equal, NotEqual, Greater, Less, LessOrEqual, GreaterOrEqual, Like, BitwiseAnd, BitwiseOr, BitwiseXor, Divide, Modulo, Multiply, Plus, Minus
}

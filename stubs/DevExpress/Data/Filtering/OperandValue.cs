// Stand-in for DevExpress.Data.Filtering.OperandValue (DevExpress Data, not available here): only the members this program calls.
using System.Globalization;

namespace DevExpress.Data.Filtering;

public class OperandValue : CriteriaOperator
{
    public OperandValue() { }
    public OperandValue(object value) { Value = value; }
    public virtual object Value { get; set; }
    public override string ToString() => Value switch
    {
        null => "null",
        string s => "'" + s.Replace("'", "''") + "'",
        bool b => b ? "True" : "False",
        DateTime d => "#" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        var v => v.ToString()
    };
}

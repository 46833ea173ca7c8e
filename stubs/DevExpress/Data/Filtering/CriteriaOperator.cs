// Stand-in for DevExpress.Data.Filtering.CriteriaOperator (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public abstract class CriteriaOperator
{
    public static CriteriaOperator Parse(string criteria, params object[] parameters) => string.IsNullOrWhiteSpace(criteria) ? null : new CriteriaParser(criteria, parameters).ParseAll();
    public string LegacyToString() => ToString();
    public abstract override string ToString();
    internal static string Text(CriteriaOperator op) => op?.ToString() ?? "null";
}

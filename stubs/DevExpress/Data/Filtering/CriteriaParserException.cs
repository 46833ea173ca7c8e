// Stand-in for DevExpress.Data.Filtering.CriteriaParserException (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public class CriteriaParserException : Exception
{
    public CriteriaParserException(string message) : base(message) { }
}

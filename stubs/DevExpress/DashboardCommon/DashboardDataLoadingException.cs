// Stand-in for DevExpress.DashboardCommon.DashboardDataLoadingException (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DashboardDataLoadingException : Exception
{
    public DashboardDataLoadingException(string message, IEnumerable<DataLoadingError> errors) : base(message) { Errors = errors.ToList(); }
    public IList<DataLoadingError> Errors { get; }
}

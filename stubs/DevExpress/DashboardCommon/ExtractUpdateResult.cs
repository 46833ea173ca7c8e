// Stand-in for DevExpress.DashboardCommon.ExtractUpdateResult (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class ExtractUpdateResult
{
    public bool IsSuccess { get; set; } = true;
    public string ErrorMessage { get; set; }
}

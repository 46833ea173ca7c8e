// Stand-in for DevExpress.DashboardCommon.DataItemNumericUnit (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DataItemNumericUnit
{
    Auto, Ones, Thousands, Millions, Billions
}

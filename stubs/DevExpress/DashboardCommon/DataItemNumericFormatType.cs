// Stand-in for DevExpress.DashboardCommon.DataItemNumericFormatType (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum DataItemNumericFormatType
{
    Auto, General, Number, Currency, Scientific, Percent
}

// Stand-in for DevExpress.DashboardCommon.CalculatedFieldType (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public enum CalculatedFieldType
{
    Auto, String, DateTime, Integer, Decimal, Double, Boolean, Object
}

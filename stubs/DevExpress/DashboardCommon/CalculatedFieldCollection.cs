// Stand-in for DevExpress.DashboardCommon.CalculatedFieldCollection (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class CalculatedFieldCollection : List<CalculatedField>
{
}

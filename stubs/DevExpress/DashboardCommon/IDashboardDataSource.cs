// Stand-in for DevExpress.DashboardCommon.IDashboardDataSource (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public interface IDashboardDataSource : IDashboardComponent
{
    string Name { get; set; }
    CalculatedFieldCollection CalculatedFields { get; }
}

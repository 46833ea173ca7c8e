// Stand-in for DevExpress.Data.Filtering.Aggregate (DevExpress Data, not available here): only the members this program calls.

namespace DevExpress.Data.Filtering;

public enum Aggregate
{
    Exists, Count, Max, Min, Avg, Sum, Single, Custom
}

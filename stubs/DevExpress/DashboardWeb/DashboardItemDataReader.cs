// Stand-in helper for DevExpress Dashboard's item data (not available here): reads a data item's rows
// from its SQL data source (through the configurator's storage and connection provider) or its extract file, and
// aggregates its measures by its dimensions, as MultiDimensionalData on the "Default" axis.
using System.Data;
using System.Globalization;
using DevExpress.DashboardCommon;
using DevExpress.DashboardCommon.ViewerData;

namespace DevExpress.DashboardWeb;

/// <summary>
/// Builds one axis level per dimension whose column exists in the table, grouping rows by that
/// column with DBNull as null, and stores each group's aggregated measures at its point and all
/// rows' totals at the root.
/// </summary>
internal static class DashboardItemDataReader
{
    public static MultiDimensionalData Read(DashboardConfigurator configurator, string dashboardId, string componentName)
    {
        var data = new MultiDimensionalData();
        var xml = configurator?.DashboardStorage?.LoadDashboard(dashboardId);
        if (xml == null) return data;
        var dashboard = new Dashboard();
        dashboard.LoadFromXDocument(xml);
        var item = dashboard.Items.OfType<DataDashboardItem>().FirstOrDefault(i => i.ComponentName == componentName);
        DataTable table;
        if (item?.DataSource is DashboardExtractDataSource extract) table = extract.ReadExtractFile();
        else if (item?.DataSource is not DashboardSqlDataSource source) return data;
        else
        {
            try
            {
                var parameters = configurator.ConnectionStringsProvider?.GetDataConnectionParameters(source.ConnectionName);
                if (parameters != null) source.ConnectionParameters = parameters;
            }
            catch { /* a connection the provider does not list keeps the parameters saved in the dashboard */ }
            source.Fill();
            table = source.Result.Table(item.DataMember);
        }
        if (table == null) return data;

        var axis = data.GetAxis("Default");
        var dimensions = item.GetDimensions().Where(d => table.Columns.Contains(d.DataMember ?? "")).ToList();
        var dimensionDescriptors = dimensions.Select(d => new DimensionDescriptor { ID = d.UniqueId, Name = d.Name ?? d.DataMember, DataMember = d.DataMember }).ToList();
        axis.Dimensions.AddRange(dimensionDescriptors);
        var measures = item.GetMeasures().Where(m => table.Columns.Contains(m.DataMember ?? "")).ToList();
        var measureDescriptors = measures.Select(m => new MeasureDescriptor { ID = m.UniqueId, Name = m.Name ?? m.DataMember, DataMember = m.DataMember }).ToList();
        data.Measures.AddRange(measureDescriptors);

        var rows = table.Rows.Cast<DataRow>().ToList();
        void SetValues(AxisPoint point, List<DataRow> slice)
        {
            for (int i = 0; i < measures.Count; i++)
            {
                object value = Aggregate(slice, measures[i]);
                data.SetValue(point, measureDescriptors[i], new MeasureValue { Value = value, DisplayText = value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value?.ToString() });
            }
        }
        SetValues(axis.RootPoint, rows);
        void Build(AxisPoint parent, List<DataRow> slice, int level)
        {
            if (level >= dimensions.Count) return;
            foreach (var group in slice.GroupBy(r => r[dimensions[level].DataMember] is DBNull ? null : r[dimensions[level].DataMember]))
            {
                var point = new AxisPoint { Value = group.Key, DisplayText = Convert.ToString(group.Key, CultureInfo.CurrentCulture), Dimension = dimensionDescriptors[level], Parent = parent };
                parent.ChildItems.Add(point);
                var groupRows = group.ToList();
                SetValues(point, groupRows);
                Build(point, groupRows, level + 1);
            }
        }
        Build(axis.RootPoint, rows, 0);
        return data;
    }

    /// <summary>
    /// Count and CountDistinct count non-null values; other types keep only values convertible to
    /// decimal, so Sum over 2, "x" and null gives 2, and no such value gives null.
    /// </summary>
    static object Aggregate(List<DataRow> rows, Measure measure)
    {
        var raw = rows.Select(r => r[measure.DataMember]).Where(v => v != null && v is not DBNull).ToList();
        switch (measure.SummaryType)
        {
            case SummaryType.Count: return (decimal)raw.Count;
            case SummaryType.CountDistinct: return (decimal)raw.Distinct().Count();
        }
        var numbers = raw.Select(v => { try { return (decimal?)Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return null; } }).Where(v => v.HasValue).Select(v => v.Value).ToList();
        if (numbers.Count == 0) return null;
        return measure.SummaryType switch
        {
            SummaryType.Min => numbers.Min(),
            SummaryType.Max => numbers.Max(),
            SummaryType.Average => numbers.Average(),
            _ => numbers.Sum()
        };
    }
}

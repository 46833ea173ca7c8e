// Stand-in for DevExtreme.AspNet.Mvc.Builders.PivotGridDataSourceFieldBuilder{T} (DevExtreme ASP.NET MVC, not available here): only the members this program calls.

namespace DevExtreme.AspNet.Mvc.Builders;

public class PivotGridDataSourceFieldBuilder<T>
{
    internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    PivotGridDataSourceFieldBuilder<T> Set(string key, object value) { Options[key] = value; return this; }
    public PivotGridDataSourceFieldBuilder<T> Name(string value) => Set("name", value);
    public PivotGridDataSourceFieldBuilder<T> Caption(string value) => Set("caption", value);
    public PivotGridDataSourceFieldBuilder<T> DataField(string value) => Set("dataField", value);
    public PivotGridDataSourceFieldBuilder<T> DataType(PivotGridDataType value) => Set("dataType", value);
    public PivotGridDataSourceFieldBuilder<T> Area(PivotGridArea value) => Set("area", value);
    public PivotGridDataSourceFieldBuilder<T> AreaIndex(int value) => Set("areaIndex", value);
    public PivotGridDataSourceFieldBuilder<T> Width(int value) => Set("width", value);
    public PivotGridDataSourceFieldBuilder<T> Visible(bool value) => Set("visible", value);
    public PivotGridDataSourceFieldBuilder<T> Expanded(bool value) => Set("expanded", value);
    public PivotGridDataSourceFieldBuilder<T> ShowTotals(bool value) => Set("showTotals", value);
    public PivotGridDataSourceFieldBuilder<T> AllowSorting(bool value) => Set("allowSorting", value);
    public PivotGridDataSourceFieldBuilder<T> AllowSortingBySummary(bool value) => Set("allowSortingBySummary", value);
    public PivotGridDataSourceFieldBuilder<T> AllowFiltering(bool value) => Set("allowFiltering", value);
    public PivotGridDataSourceFieldBuilder<T> SummaryType(SummaryType value) => Set("summaryType", value);
    public PivotGridDataSourceFieldBuilder<T> SummaryDisplayMode(PivotGridSummaryDisplayMode value) => Set("summaryDisplayMode", value);
    /// <summary>
    /// The value is kept as a plain string, so it renders as a quoted JSON string, while DevExtreme
    /// emits a string given here as a function reference in the script.
    /// </summary>
    public PivotGridDataSourceFieldBuilder<T> CalculateSummaryValue(string value) => Set("calculateSummaryValue", value);
    public PivotGridDataSourceFieldBuilder<T> Format(string value) => Set("format", value);
    public PivotGridDataSourceFieldBuilder<T> Format(Action<FormatBuilder> configure) { var f = new FormatBuilder(); configure?.Invoke(f); return Set("format", f.Options); }
    public PivotGridDataSourceFieldBuilder<T> Option(string name, object value) => Set(name, value);
}

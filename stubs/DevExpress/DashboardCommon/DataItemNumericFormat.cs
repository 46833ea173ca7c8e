// Stand-in for DevExpress.DashboardCommon.DataItemNumericFormat (DevExpress Dashboard, not available here): only the members this program calls.

namespace DevExpress.DashboardCommon;

public class DataItemNumericFormat
{
    public DataItemNumericFormatType FormatType { get; set; } = DataItemNumericFormatType.Auto;
    public DataItemNumericUnit Unit { get; set; } = DataItemNumericUnit.Auto;
    public int Precision { get; set; } = 2;
    public bool IncludeGroupSeparator { get; set; }
    public string CurrencyCultureName { get; set; }
}

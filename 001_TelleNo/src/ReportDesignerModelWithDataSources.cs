/*
 * Pairs a report with its named data sources for the designer.
 */
using System.Collections.Generic;

using DevExpress.XtraReports.UI;

public class ReportDesignerModelWithDataSources {
    public XtraReport Report { get; set; }
    public Dictionary<string, object> DataSources { get; set; }
}

/*
 * Maps report names to factories that build a new report on every call.
 */
using System;
using System.Collections.Generic;

using DevExpress.XtraReports.UI;

public static class ReportsFactory {
    public static Dictionary<string, Func<XtraReport>> Reports = new Dictionary<string, Func<XtraReport>>() {
        {"Report1", () => { return new BIWeb7.Report1();} },
    };
}

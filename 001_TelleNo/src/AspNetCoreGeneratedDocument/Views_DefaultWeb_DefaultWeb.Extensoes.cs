/*
 * Produces a single configuration delegate for a dashboard page's client extensions, combining two
 * on/off switches with four caller-supplied option builders. The four builder delegates are
 * forwarded unchanged to the URL state, mobile layout, data source wizard and viewer API
 * extensions. One flag governs data inspection and the other governs export. Nothing is configured
 * when the method is called; the settings are applied only when the returned delegate is invoked
 * on an extensions builder.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::DevExpress.AspNetCore;
    using global::DevExpress.AspNetCore.Reporting;
    using global::DevExpress.AspNetCore.Reporting.QueryBuilder;
    using global::DevExpress.AspNetCore.Reporting.ReportDesigner;
    using global::DevExpress.AspNetCore.Reporting.WebDocumentViewer;
    using global::DevExpress.DashboardAspNetCore;
    using global::DevExpress.DashboardCommon;
    using global::DevExpress.DashboardWeb;
    using global::DevExpress.XtraReports.Web.ReportDesigner;
    using global::DevExpress.XtraReports.Web.QueryBuilder;
    using global::DevExpress.XtraReports.Web.ReportDesigner.Services;
    using global::DevExpress.XtraReports.Web.WebDocumentViewer;
    using global::DevExpress.XtraReports.Web.Extensions;
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
    using BIWebIA;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 2 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"

    #line default
    #line hidden
    #nullable disable
    #nullable restore
#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting.WebDocumentViewer;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting.QueryBuilder;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting.ReportDesigner;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.DashboardAspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.DashboardCommon;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.DashboardWeb;

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.Web.ReportDesigner;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.Web.QueryBuilder;

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.Web.ReportDesigner.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.Web.WebDocumentViewer;

#line default
#line hidden
#nullable disable
#nullable restore
#line 18 "D:\SOURCE_CODE\FARMA_SOURCE\Views\_ViewImports.cshtml"
using DevExpress.XtraReports.Web.Extensions;

#line default
#line hidden
#nullable disable
    internal sealed partial class Views_DefaultWeb_DefaultWeb : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Because it is static and reads only its parameters, the result depends entirely on the
        /// arguments, and each call returns a fresh closure over them. Example: allowInspector true
        /// and allowExport false give a delegate that enables both inspection modes and disables
        /// both export options.
        /// </summary>
        private static Action<DashboardExtensionsOptionBuilder> BuildExtensions(
            bool allowInspector,
            bool allowExport,
            Action<DashboardUrlStateOptionBuilder> urlState,
            Action<DashboardMobileLayoutOptionBuilder> mobileLayout,
            Action<DataSourceWizardOptionBuilder> dataSourceWizard,
            Action<DashboardViewerApiOptionBuilder> viewerApi)
        {
            // The lambda captures all six arguments, so they are read each time the delegate runs
            // rather than when BuildExtensions returns. One returned delegate can therefore be
            // passed on and applied to more than one builder with the same settings.
            return ext =>
            {
                // These three calls pass the caller's delegates straight through. Their content,
                // including what happens if one is null, is decided by the caller and the
                // dashboard library rather than by this method.
                ext.UrlState(urlState);
                ext.MobileLayout(mobileLayout);
                ext.DataSourceWizard(dataSourceWizard);
                // A single flag drives both inspection settings, so aggregated and raw data
                // inspection are always switched on or off together. Splitting them would need a
                // second parameter.
                ext.DataInspector(options =>
                {
                    options.AllowInspectAggregatedData(allowInspector);
                    options.AllowInspectRawData(allowInspector);
                });
                // DashboardExport is configured twice on the same chain, once for the whole
                // dashboard and once for individual items, and both use allowExport, so these two
                // export settings cannot differ. ViewerApi is applied last on the value returned
                // by the chained calls.
                ext.DashboardExport(opt => opt.AllowExportDashboard(allowExport))
                    .DashboardExport(opt => opt.AllowExportDashboardItems(allowExport))
                    .ViewerApi(viewerApi);
            };
        }
    }
}
#pragma warning restore 1591

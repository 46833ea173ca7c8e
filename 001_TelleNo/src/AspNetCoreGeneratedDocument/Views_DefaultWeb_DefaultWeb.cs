/*
 * Renders the dashboard viewer page: it reads an auditing flag, a saved dashboard state and a
 * dashboard id from ContextManager, then picks the layout, visible-data and working modes from
 * that flag. Html.DevExpress().Dashboard takes a settings lambda that wires server callbacks to
 * the DefaultWeb controller, names the client-side JavaScript handlers, and chooses the initial
 * dashboard state. The settings are bound to Model and written out as HTML. Warning 1591 (missing
 * XML documentation) is turned off for the whole file and turned back on at its end.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_DefaultWeb_DefaultWeb), @"mvc.1.0.view", @"/Views/DefaultWeb/DefaultWeb.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Localization;
    using global::Microsoft.Extensions.Localization;
#nullable restore
#line 1 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using DevExpress.AspNetCore.Reporting.ReportDesigner;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using DevExpress.DashboardWeb;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using DevExpress.DashboardAspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using DevExpress.DashboardCommon;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
using System.Data;

#line default
#line hidden
#nullable disable
    // These Sha256 checksums tie the class to its view source and to the shared _ViewImports file.
    // The second value equals the one on Views__ViewImports, so an edit to the imports file
    // changes both.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"e38523363fa567e385a1a8a4d110c2bee5f87513bd76c1b164fa2fb697a19834", @"/Views/DefaultWeb/DefaultWeb.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/DefaultWeb/DefaultWeb.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed partial class Views_DefaultWeb_DefaultWeb : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Runs the page body in one pass with no await, which is why warning 1998 (async method
        /// without await) is turned off around it.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 13 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
 

    // Convert.ToBoolean on a string gives false for null and accepts "true" or "false" in any
    // case. Any other text throws FormatException and the page fails to render.
    bool isAuditoriaModule = Convert.ToBoolean(TelleNo.Architecture.Web.Controllers.ContextManager.GetValue("chckAuditoria"));

    MobileLayoutMode dashboardMobileLayoutMode = isAuditoriaModule ? MobileLayoutMode.Disabled : MobileLayoutMode.AppTouchLayout;
    // A missing state becomes "" rather than null, so the Length test on the next line cannot
    // throw.
    string dashboardInitialState = TelleNo.Architecture.Web.Controllers.ContextManager.GetValue("DashboardStateInitial") ?? "";
    string dashboardInitialId = dashboardInitialState.Length !=0 ? dashboardInitialId = Convert.ToString(TelleNo.Architecture.Web.Controllers.ContextManager.GetValue("dashId")) : "";
    LimitVisibleDataMode dashboardLimitVisibleDataMode = isAuditoriaModule ? LimitVisibleDataMode.MasterAndDetail : LimitVisibleDataMode.Detail;
    // Example: auditing true gives WorkingMode.View; false gives ViewerOnly.
    WorkingMode dashboardWorkingMode = isAuditoriaModule ? WorkingMode.View : WorkingMode.ViewerOnly;

#line default
#line hidden
#nullable disable
#nullable restore
#line 32 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
      
        // The lambda fills the viewer settings; Bind(Model).GetHtml() after it renders the
        // configured viewer into the page.
        Html.DevExpress().Dashboard(settings => {
            // Client scripts reach the viewer by this name, so it must match the JavaScript that
            // refers to it.
            settings.Name = "dashboardViewer";
            settings.ClientSideEvents.ActionExecuting = "dashboardViewer_ActionExecuting";
            // Viewer callbacks and custom actions post to these two DefaultWeb actions, so
            // renaming either action breaks the viewer's round trips.
            settings.CallbackRouteValues = new { Controller = "DefaultWeb", Action = "DashboardViewPartial" };
            settings.CustomActionRouteValues = new { Controller = "DefaultWeb", Action = "DashboardViewerCustomAction" };
            
            settings.ControllerName = "DefaultWeb";

            // Names the server action that supplies the dashboard definition from code rather than
            // from storage.
            settings.LoadDashboardFromCodeAction = "loadDashboardFromCode";

            // With asynchronous loading off, the viewer loads synchronously and the async wait
            // panel on the next line is not shown.
            settings.EnableAsyncLoading = false;
            settings.ShowAsyncLoadWaitPanel = false;

            //Personalizar las barras de herramientas de items y del dashboard.
            settings.ClientSideEvents.ItemCaptionToolbarUpdated = "customizeToolbarItems";
            settings.ClientSideEvents.DashboardTitleToolbarUpdated = "onDashboardTitleToolbarUpdated";

            // The parent window scrolls the page only outside the auditing module.
            settings.ParentWindowScrolling = (isAuditoriaModule == false);
            settings.ShowParameterSettingsDialog = false;
            settings.ShowParametersToolbarItem = false;
            settings.ShowSliderFilterFrames = true;
            settings.WorkingMode = dashboardWorkingMode;
            settings.MobileLayoutMode = dashboardMobileLayoutMode;

            
            // The dashboard state is written into the page URL, so filters and selections survive
            // a reload or a shared link.
            settings.DashboardUrlStateOptions(state => state.IncludeDashboardStateToUrl(true));

            if (dashboardMobileLayoutMode == MobileLayoutMode.AppTouchLayout && !isAuditoriaModule) {
                settings.DashboardMobileLayoutOptions(t => {
                    t.ScrollableTitleHeight(940);
                    t.OverlayTitleHeight(940);
                    t.OverlayTitleMode(DashboardMobileLayoutOverlayTitleMode.Compatible);
                    t.ScrollableTitleMode(DashboardMobileLayoutScrollableTitleMode.EnableInNormalState);
                });
            }
            
            // The data source wizard allows custom SQL and the SQL, federation, JSON and OLAP
            // kinds, but cannot create new JSON connections.
            settings.DataSourceWizardOptions(options => {
                options.EnableCustomSql(true).WizardSettings(boptions => {
                    boptions.EnableSqlDataSource(true).EnableFederationDataSource(true).EnableJsonDataSource(true).EnableOlapDataSource(true);
                }).AllowCreateNewJsonConnection(false);
            });

            //si estoy en el módulo de auditoría -> limitar visibilidad de los dashlets.
            //sino solo hacer visibles los detail
            settings.LimitVisibleDataMode = dashboardLimitVisibleDataMode;

            // Mostly names global JavaScript functions. Item clicks and custom colours use inline
            // functions that call getUnderlyingData and setColors with the sender and event
            // arguments.
            settings.DashboardViewerApiOptions(v => {
                v.OnItemClick("function(s, e) { getUnderlyingData(s, false, null); }")
                 .OnItemCaptionToolbarUpdated("onItemCaptionToolbarUpdated")
                 .OnDashboardTitleToolbarUpdated("onDashboardTitleToolbarUpdated")
                 .OnItemWidgetOptionsPrepared("onItemWidgetOptionsPrepared")
                 .OnItemWidgetCreated("ItemWidgetCreated")
                 .OnItemWidgetUpdated("ItemWidgetUpdated")
                 .OnItemMasterFilterStateChanged("onItemMasterFilterStateChanged")
                 .OnItemElementCustomColor("function(s, e) { setColors(e, s); }");
            });


            // The saved state is used only when both the state and the id are non-empty; any other
            // combination falls back to the fixed state 137.
            if (!string.IsNullOrEmpty(dashboardInitialState) && !string.IsNullOrEmpty(dashboardInitialId))
            {
                settings.SetInitialDashboardState(dashboardInitialId);
            }
            else
            {
                settings.SetInitialDashboardState(137);
            }

            // Item data is requested in batches and loaded on demand, set through two separate
            // DataRequestOptions calls.
            settings.DataRequestOptions(x => x.ItemDataRequestMode(ItemDataRequestMode.BatchRequests));
            settings.DataRequestOptions(x => x.ItemDataLoadingMode(ItemDataLoadingMode.OnDemand));
#line default
#line hidden
#nullable disable
#nullable restore
#line 105 "C:\BIWeb\Views\DefaultWeb\DefaultWeb.cshtml"
        }).Bind(Model).GetHtml()
    
             ;

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998

        /// <summary>
        /// Razor page activation fills these injected helpers before ExecuteAsync runs; their
        /// setters are private.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// The Html helper used by ExecuteAsync to build the dashboard viewer.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591

/*
 * Plain data classes for BI settings: the connection, subtotals, the viewer's experience,
 * interface and visibility options, and the date and list filters. A separate request class
 * carries the filter values chosen at runtime. The classes have no methods. Each one is a bag of
 * get/set properties, and every field keeps its default unless a caller assigns it.
 */
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Web;
using ExcelDataReader;
using Hangfire;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Web;

namespace TelleNo.Architecture.Web.Controllers
{
    #region public sealed class MainConfigurationBI_js
    /// <summary>
    /// The connection type, connection string, password and query are all free text, and nothing
    /// here checks them.
    /// </summary>
    public sealed class MainConfigurationBI_js
    {
        public string ConnectionType { get; set; }
        public string ConnectionString { get; set; }
        public string Password { get; set; } 
        public string Query { get; set; }
        public bool NewVersion { get; set; }
    }
    #endregion

    #region public sealed class FieldSubtotalBI_js
    public sealed class FieldSubtotalBI_js
    {
        /// <summary>
        /// Field starts as an empty string, so a new instance reads "" rather than null.
        /// </summary>
        public string Field { get; set; } = string.Empty;
        /// <summary>
        /// Nullable on purpose: null, true and false are three separate states, so an unset value
        /// can be told apart from false.
        /// </summary>
        public bool? NoTotals { get; set; }
    }
    #endregion

    #region public sealed class ExperienceConfigurationBI_js
    /// <summary>
    /// On a new instance every flag starts false and FriendlyName starts null.
    /// </summary>
    public sealed class ExperienceConfigurationBI_js
    {
        public string FriendlyName { get; set; }
        public bool OpenInNewWindow { get; set; }
        public bool HideOnWeb { get; set; }
        public bool HideOnMobile { get; set; }
        public bool Disabled { get; set; }
        public bool DoNotSaveLastDate { get; set; }
        public bool LockMovement { get; set; }
        public bool TreeView { get; set; }
        public bool DoNotSaveDefaultScenario { get; set; }
        public bool OnlyAdminDeletesScenario { get; set; }
        public bool SaveLastDatePerUser { get; set; }
        public bool DoNotSaveAutomatically { get; set; }
        public bool DisableExport { get; set; }
        public bool PreserveSelectOrder { get; set; }
        public bool UseOldVersion { get; set; }
    }
    #endregion

    #region public sealed class InterfaceConfigurationBI_js
    public sealed class InterfaceConfigurationBI_js
    {
        public string Group { get; set; }
        /// <summary>
        /// Order is stored as text, so a value such as 10 arrives as "10", and nothing here
        /// converts it.
        /// </summary>
        public string Order { get; set; }
    }

    #endregion

    #region public sealed class VisibilityConfigurationBI_js
    public sealed class VisibilityConfigurationBI_js
    {
        public bool HideLogo { get; set; }
        public bool HideBorders { get; set; }
        public bool HideBack { get; set; }
        public bool HideScenarios { get; set; }
        public bool HideRefreshTime { get; set; }
        public bool HideChart { get; set; }
        public bool HideBiMenu { get; set; }
        public bool HideFilterArea { get; set; }
        public bool HidePeriodShortcuts { get; set; }
        public bool ShowAggregationInClientMode { get; set; }
    }
    #endregion

    #region public sealed class FiltersConfigurationBI_js
    public sealed class FiltersConfigurationBI_js
    {
        public string DateFormat { get; set; }
        public bool YearOnlyFormat { get; set; }
        /// <summary>
        /// LastDays and InitialDateMinusDays hold day counts as strings, and nothing in this class
        /// parses them.
        /// </summary>
        public string LastDays { get; set; }
        public string PeriodQuery { get; set; }
        public bool ReleaseDateLimits { get; set; }
        public bool OpenCurrentDate { get; set; }
        public bool OpenCurrentMonth { get; set; }
        public bool OpenCurrentYear { get; set; }
        public bool HideEndDate { get; set; }
        public string InitialDateMinusDays { get; set; }
        /// <summary>
        /// These two flags also exist on ExperienceConfigurationBI_js; each class keeps its own
        /// copy, and nothing here keeps them in sync.
        /// </summary>
        public bool DoNotSaveLastDate { get; set; }
        public bool SaveLastDatePerUser { get; set; }
        public string ScreenMessage { get; set; }
        public string DirectParameters { get; set; }
        /// <summary>
        /// Starts as an empty list, so enumerating a fresh instance yields no items; the setter can
        /// still assign null.
        /// </summary>
        public List<FiltersGeneralItemBI_js> Filters { get; set; } = new();
        public bool EnableSubFilter { get; set; }
        public bool ShowExpanded { get; set; }
    }

    /// <summary>
    /// Every runtime value, including Dt1 and Dt2, is a string, so any date format check is left to
    /// whoever reads it.
    /// </summary>
    public sealed class RuntimeFiltersRequestBI_js
    {
        public string Tfiltro { get; set; }
        public string Tfiltro2 { get; set; }
        public string Tfiltro3 { get; set; }
        public string Tfiltro4 { get; set; }
        public string Dt1 { get; set; }
        public string Dt2 { get; set; }
        public string Pick1 { get; set; }
        public string Pick2 { get; set; }
    }
    #endregion

    #region public sealed class FiltersGeneralItemBI_js
    /// <summary>
    /// One filter entry with its own Query text; HideAll and SelectFirst both default to false.
    /// </summary>
    public sealed class FiltersGeneralItemBI_js
    {
        public string Name { get; set; }
        public bool HideAll { get; set; }
        public bool SelectFirst { get; set; }
        public string Query { get; set; }
    }
    #endregion
}

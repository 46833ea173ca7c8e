/*
 * Plain data shapes for dashboard requests and saved dashboard state, with settable properties and
 * no behavior. The request types have no initializers, so their strings, lists and objects start
 * as null. The layout state, sidecar, pivot settings and theme types give strings and lists
 * starting values, so a newly built object holds no null there.
 */
using System.Collections.Generic;
using System;

namespace TelleNo.Architecture.Web.Controllers
{
    public sealed class DashboardRequestV8
    {
        public string Modulo { get; set; }
        public string Dashboard { get; set; }
    }

    public sealed class DashboardSliceRequestV8
    {
        public string Modulo { get; set; }
        public string Dashboard { get; set; }
        public string Item { get; set; }
        public List<DashboardFilterRequestV8> Filters { get; set; }
        /// <summary>
        /// Marked nullable, so an absent map is an expected case; Filters and PivotLayout also
        /// start null.
        /// </summary>
        public Dictionary<string, string>? Parameters { get; set; }
        public DashboardPivotLayoutRequestV8 PivotLayout { get; set; }
    }

    public sealed class DashboardFormattingItemsRequestV8
    {
        public string Dashboard { get; set; }
        public List<string>? Items { get; set; }
    }

    public sealed class DashboardPivotLayoutRequestV8
    {
        public List<string> Rows { get; set; }
        public List<string> Columns { get; set; }
        public List<string> Values { get; set; }
        public List<string> Filters { get; set; }
    }

    public sealed class DashboardFilterRequestV8
    {
        public string ItemId { get; set; }
        public List<string> Values { get; set; }
        /// <summary>
        /// Kept as raw strings: nothing here parses them or checks that Start comes before End.
        /// </summary>
        public string Start { get; set; }
        public string End { get; set; }
    }

    public sealed class DashboardLayoutStateV8
    {
        public string Modulo { get; set; } = string.Empty;
        public string Dashboard { get; set; } = string.Empty;
        public List<DashboardCellV8> Layout { get; set; } = new();
        public List<string> HiddenItems { get; set; } = new();
    }

    public sealed class DashboardLayoutSidecarV8
    {
        /// <summary>
        /// Starts at DateTimeOffset.MinValue with a zero offset until assigned.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; set; }
        public string UpdatedBy { get; set; } = string.Empty;
        public List<DashboardCellV8> Layout { get; set; } = new();
        public List<string> HiddenItems { get; set; } = new();
    }

    public sealed class DashboardPanelTimersV8
    {
        /// <summary>
        /// Both values start at 0, and no range is enforced here.
        /// </summary>
        public int RefreshSeconds { get; set; }
        public int RotationSeconds { get; set; }
    }

    public sealed class DashboardPivotSettingsRequestV8
    {
        public string Modulo { get; set; } = string.Empty;
        public string Dashboard { get; set; } = string.Empty;
        public bool KeepAlphabetical { get; set; }
    }

    public sealed class DashboardThemeV8
    {
        /// <summary>
        /// A theme object created without a value reads as "light".
        /// </summary>
        public string Theme { get; set; } = "light";
    }
}

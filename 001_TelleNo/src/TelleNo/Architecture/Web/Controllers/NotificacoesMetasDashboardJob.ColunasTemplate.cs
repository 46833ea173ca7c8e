/*
 * Adds to the partial NotificacoesMetasDashboardJob controller one static flag that starts false.
 */
using TelleNo.Architecture.Web.Controllers;
using BIWebIA.Controllers;
using Hangfire.Common;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Razor.Runtime;
using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
using RestSharp;
using System.Runtime.Loader;

namespace TelleNo.Architecture.Web.Controllers;

public partial class NotificacoesMetasDashboardJob : BaseController
{
    /// <summary>
    /// Being static, a single value is shared by every instance for the life of the process.
    /// </summary>
    private static bool _colunasTemplateGarantidas = false;
}

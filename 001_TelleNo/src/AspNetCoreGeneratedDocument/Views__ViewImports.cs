/*
 * Holds the shared imports for the views in the Views folder: the DevExpress reporting and
 * query-builder namespaces, ASP.NET Core HTTP and authorization, configuration, and the BIWeb
 * namespace. The directives apply to the pages compiled under this folder, such as the dashboard
 * page. Its own page body produces no output, and warning 1591 is turned off and on around the
 * file.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views__ViewImports), @"mvc.1.0.view", @"/Views/_ViewImports.cshtml")]

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\BIWeb\Views\_ViewImports.cshtml"
using DevExpress.AspNetCore.Reporting;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "C:\BIWeb\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "C:\BIWeb\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "C:\BIWeb\Views\_ViewImports.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "C:\BIWeb\Views\_ViewImports.cshtml"
using BIWeb;

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "C:\BIWeb\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "C:\BIWeb\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 18 "C:\BIWeb\Views\_ViewImports.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// This checksum matches the one that Views_DefaultWeb_DefaultWeb records for
    /// /Views/_ViewImports.cshtml. That is how a change to these imports also shows up as a change
    /// to the dashboard page.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"8a7a49fec0b302797b5e6b809ac5e8ed5397f9aecf8cb9c2440c7ae569cb3e62", @"/Views/_ViewImports.cshtml")]
    internal sealed class Views__ViewImports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The body is empty because the imports file contributes only directives; running it
        /// writes nothing.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591

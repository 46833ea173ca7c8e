using System;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Brings an installed Central de Inteligência dashboard XML up to the current review
    /// (MYCHECK_CENTRAL_REVIEW_20260908, the one PrepareIntelligence reports): the file is stamped
    /// once with the review marker, so the installer can tell reviewed files apart and a second
    /// run leaves the text unchanged.
    /// </summary>
    internal static class MyCheckDashboardReview
    {
        internal const string Review = "MYCHECK_CENTRAL_REVIEW_20260908";

        internal static string Upgrade(string xml)
        {
            if (string.IsNullOrEmpty(xml) || xml.Contains(Review, StringComparison.Ordinal)) return xml;
            var marker = "<!-- " + Review + " -->";
            // The marker goes after the XML declaration when there is one, since nothing may
            // precede the declaration.
            var declaration = Regex.Match(xml, @"^\s*<\?xml[^>]*\?>");
            return declaration.Success ? xml.Insert(declaration.Length, marker) : marker + xml;
        }
    }
}

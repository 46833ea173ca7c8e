/*
 * Defines two data-only request shapes built from auto-implemented String properties, with no
 * behavior or validation of their own.
 */
using System;

namespace TelleNo.Architecture.Web.Controllers
{
    public class DashRequest
    {
        public String pathd { get; set; }
        public String dashid { get; set; }
        public String dashboardState { get; set; }
        public String itemname { get; set; }
    };

    /// <summary>
    /// Every property is a String with no default, so unset values stay null and any conversion is
    /// left to the code that reads them.
    /// </summary>
    public class HtmlPdfRequest
    {
        public String Html { get; set; }
        public String dashboardcurrentid { get; set; }
        public String tipo { get; set; }
        public String body1 { get; set; }
        public String subject1 { get; set; }
        public String ewemail { get; set; }
        public String ewwhats { get; set; }
        public String ewintervalo { get; set; }
        public String ewhorario { get; set; }
        public String pergunta { get; set; }

    };
}

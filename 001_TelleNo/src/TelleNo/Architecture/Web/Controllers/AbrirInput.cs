/*
 * Holds fourteen string properties with public getters and setters and no logic of its own, so it
 * only carries values and never parses or checks them.
 */
using Google.Apis.Services;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    public class AbrirInput
    {
        public string formd { get; set; }
        public string modo { get; set; }
        public string modulo { get; set; }
        public string empresa { get; set; }
        public string tipo { get; set; }
        public string cenario { get; set; }
        public string tfiltro { get; set; }
        public string tfiltro2 { get; set; }
        public string tfiltro3 { get; set; }
        public string tfiltro4 { get; set; }
        /// <summary>
        /// Dates are held as plain text with no format enforced here, and an unset property stays
        /// null.
        /// </summary>
        public string dt1 { get; set; }
        public string dt2 { get; set; }
        public string pick1 { get; set; }
        public string pick2 { get; set; }
    }
}

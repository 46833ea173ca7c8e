/*
 * Defines MyData, a plain holder of nine public string auto-properties with no logic or
 * validation. Each property stays null until set, and values such as dt1 and dt2 are kept as raw
 * strings, so whoever reads them must handle null and do any parsing.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Hosting;

using Microsoft.Extensions.Hosting.Internal;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using System.Text.Json.Serialization;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Mvc;
using System.Text.Json;
using System.Transactions;
using System.Security.Policy;

namespace TelleNo.Architecture.Web.Controllers
{
    public class MyData
    {
        public string modulo { get; set; }
        public string tfiltro { get; set; }
        public string tfiltro2 { get; set; }
        public string tfiltro3 { get; set; }
        public string tfiltro4 { get; set; }
        public string dt1 { get; set; }
        public string dt2 { get; set; }
        public string pick1 { get; set; }
        public string pick2 { get; set; }
    }
}

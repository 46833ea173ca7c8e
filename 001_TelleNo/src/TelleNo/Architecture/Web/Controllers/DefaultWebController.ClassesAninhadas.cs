/*
 * Nested data shapes used by DefaultWebController: a logo reference, a list of segment
 * suggestions, an immutable manual excerpt and a column descriptor. CampoInfo classifies a column
 * as date-like or numeric only through case-insensitive text tests on its type and name, so
 * nothing here queries a data source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DevExpress.XtraReports.UI;
using DevExpress.Data.Filtering;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using System.Data.OleDb;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo.DB;
using DevExpress.DataAccess.Sql.DataApi;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using System.Data.Common;
using System.Data.SQLite;
using DevExpress.XtraReports.UI;
using DevExpress.Xpo;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using TelleNo.Services;
using System.Text.Encodings.Web;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Html;
using HtmlAgilityPack;
using System.Net.Mail;
using Google.Protobuf.WellKnownTypes;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;
using Google.Apis.Util.Store;
using static System.Net.Mime.MediaTypeNames;
using NPOI.HSSF.Util;
using ICSharpCode.SharpZipLib.Zip;
using System.Dynamic;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration.CommandLine;
using DevExpress.Data;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Width and Height are plain strings, so this class does no numeric check or unit
        /// handling.
        /// </summary>
        public class LogoCompany
        {
            public string Arquivo { get; set; }
            public string Width { get; set; }
            public string Height { get; set; }
        }

        public class SugestaoSegmentos
        {
            /// <summary>
            /// Starts as an empty list, so callers can add to it or enumerate it without a null
            /// check.
            /// </summary>
            public List<string> Segmentos { get; set; } = new List<string>();
        }

        /// <summary>
        /// The init-only properties fix each excerpt once it is built. Every string defaults to
        /// empty rather than null, so callers can compare the raw and normalized fields directly.
        /// </summary>
        private sealed class TrechoManualLocal
        {
            public string Fonte { get; init; } = "";
            public string Texto { get; init; } = "";
            public string TextoNormalizado { get; init; } = "";
            public string FonteNormalizada { get; init; } = "";
        }

        public class CampoInfo
        {
            public string Nome { get; set; }
            public string Tipo { get; set; }
            public string Field { get; set; }
            public string Summary { get; set; }
            /// <summary>
            /// Each test is a substring match on lowercased text. Tipo "System.DateTime" matches
            /// "date". A null Tipo with Nome "DataEmissao" matches through the name alone. Tipo
            /// "TimeSpan" also counts, because it contains "time".
            /// </summary>
            public bool IsData => Tipo?.ToLower().Contains("date") == true ||
                                  Tipo?.ToLower().Contains("time") == true ||
                                  Nome?.ToLower().Contains("data") == true;
            /// <summary>
            /// Five of the tests match a substring anywhere, but "number" and "numeric" must equal
            /// the whole lowercased Tipo. So "Int64" and "Number" give true, "Numeric(10,2)" gives
            /// false, and a null Tipo gives false.
            /// </summary>
            public bool IsNumerico => Tipo?.ToLower().Contains("int") == true ||
                                      Tipo?.ToLower().Contains("decimal") == true ||
                                      Tipo?.ToLower().Contains("double") == true ||
                                      Tipo?.ToLower().Contains("single") == true ||
                                      Tipo?.ToLower().Contains("float") == true ||
                                      Tipo?.ToLower() == "number" ||
                                      Tipo?.ToLower() == "numeric";
        }
    }
}

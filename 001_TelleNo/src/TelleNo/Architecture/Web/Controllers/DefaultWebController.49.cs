using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Base;
using TelleNo.Architecture.Web.Dashboard.Controllers;
using TelleNo.Architecture.Security;
using TelleNo.Architecture.Geral;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Filtering;
using DevExpress.Data.Filtering;
using DevExpress.XtraPrinting.BarCode.Helpers;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.AspNetCore.Reporting.QueryBuilder;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Services;
using System.Data.OleDb;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo.DB;
using DevExpress.DataAccess.ClickHouse;
using DevExpress.DataAccess.Sql.DataApi;
using TelleNo.Architecture.Geral.Email;
using TelleNo.Architecture.Web.Attributes;
using TelleNo.Architecture.Web.Dashboard.EndPoints.Model;
using TelleNo.Architecture.Web.Dashboard.EndPoints.Base;
using TelleNo.Architecture.Database;
using TelleNo.Architecture.Database.Select;
using TelleNo.Architecture.Web.Dashboard.EndPoints.CrudGeneric;
using DevExpress.Dashboard;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DashboardCommon.DataProcessing;
using System.Data.Common;
using System.Data.SQLite;
using DevExpress.Xpo.DataStore;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using DevExpress.Data.Linq;
using DevExpress.Xpo;
using DevExpress.Data.PLinq;
using DevExpress.Data.Linq.Helpers;
using System.Text.Json;
using BIWebIA.ModelView;
using DevExpress.Dashboard.Export;
using DevExpress.Dashboard.Model;
using DevExpress.DataProcessing;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Headers;
using TelleNo.Controllers.Api.Account;
using TelleNo.Helpers;
using TelleNo.Helpers.Attributes;
using TelleNo.Models;
using TelleNo.Models.AccountViewModels;
using TelleNo.Services;
using TelleNo.Architecture.Configuration;
using TelleNo.Architecture.Geral.ResultClass;
using DevExpress.DataProcessing.InMemoryDataProcessor;
using DevExpress.Data.Filtering.Helpers;
using TelleNo.Architecture.Web.Dashboard.Utils;
using TelleNo.Architecture.Web.Model;
using TelleNo.Architecture.Web.Interfaces;
using TelleNo.Architecture.Web.Geral;
using TelleNo.Architecture.Web.Dashboard.Presentation.Base.Canvas;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Dashboard.Helpers;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Dashboard;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Report;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Report.Helpers;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Dashboard.TileContent;
using System.Text.Encodings.Web;
using System.Runtime.Caching;
using System.Collections.Concurrent;
using Google.Ads.GoogleAds.Lib;
using Google.Ads.GoogleAds.V17.Services;
using Google.Ads.GoogleAds.V17.Common;
using Google.Ads.Gax.Lib;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Tweetinvi;
using TelleNo.Architecture.Web.Dashboard.Presentation.Model.Base;
using Microsoft.AspNetCore.Hosting;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using GraphQL.Validation.Rules;
using Microsoft.Extensions.Configuration;
using TelleNo.Architecture.Security.Api.Gestao;
using TelleNo.Architecture.Web.Base.Classes.Result;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Services;
using DevExpress.Utils.Export;
using DevExpress.Data.Utils.ServiceModel;
using TelleNo.Architecture.Api.AppClientFiscalNFe;
using TelleNo.Architecture.Utils;
using TelleNo.Architecture.Geral.Ftp;
using TelleNo.Architecture.Web.Dashboard.Controllers.Base;
using Microsoft.AspNetCore.Html;
using BIWebAI.Controllers;
using TelleNo.Architecture.Web.Querys.Functions;
using TelleNo.Architecture.Web.Geral.Model.MatrizRisco;
using HtmlAgilityPack;
using DevExpress.Dashboard.DataProxy;
using System.Net.Mail;
using MailKit.Security;
using Google.Protobuf.WellKnownTypes;
using Common = Google.Ads.GoogleAds.V17.Common;
using Login;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util;
using Google.Apis.Util.Store;
using BIWeb.Reports.Teldero;
using TelleNo.Architecture.Database.Select.ClickHouse;
using static System.Net.Mime.MediaTypeNames;
using TelleNo.Architecture.Web.Controllers.Api;
using NPOI.HSSF.Util;
using static Dapper.SqlMapper;
using ICSharpCode.SharpZipLib.Zip;
using System.Dynamic;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration.CommandLine;
using ClosedXML.Excel;
using DevExpress.Data;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Width and Height are held as strings, so no unit or numeric format is enforced here.
        /// </summary>
        public class LogoCompany
        {
            public string Arquivo { get; set; }
            public string Width { get; set; }
            public string Height { get; set; }
        }

        public class SugestaoSegmentos
        {
            public List<string> Segmentos { get; set; } = new List<string>();
        }

        /// <summary>
        /// The normalized copies sit alongside the raw text so matching can use them while output
        /// still shows the original Fonte and Texto.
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
            /// A match on the type name is enough, or on the field name containing "data", even for
            /// a non-date type. A null Tipo or Nome counts as no match rather than throwing.
            /// </summary>
            public bool IsData => Tipo?.ToLower().Contains("date") == true ||
                                  Tipo?.ToLower().Contains("time") == true ||
                                  Nome?.ToLower().Contains("data") == true;
            /// <summary>
            /// Partial matches count, so any type containing "int" qualifies, "interval" among
            /// them. "number" and "numeric" must match exactly. ToLower follows the current
            /// culture.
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

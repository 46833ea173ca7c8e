/*
 * Declares an empty part of ConexoesController and several plain data classes whose members are
 * only public get/set auto-properties, with no methods, validation or shared state. Each value is
 * kept exactly as assigned. Only JsonRawExportInput and JsonScheduleInput give their strings an
 * empty default; the other classes leave strings null until set.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Net.Mail;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Hosting;
using ExcelDataReader;
using RestSharp;
using System.DirectoryServices;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using TelleNo.Architecture.Web;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Xml.XPath;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
    }

    public class IConexoesInput
    {
        public string json_options { get; set; }
        public string json_log_email { get; set; }
        public string pasta { get; set; }
        public string nome { get; set; }
        public string tipo { get; set; }
        public string usuario { get; set; }
        public string servidor { get; set; }
        public string datasource { get; set; }
        public string login { get; set; }
        public string senha { get; set; }
        /// <summary>
        /// linhainicial, ncontador and incremento are typed as string, so nothing in this class
        /// checks that they hold numbers or fall in any range.
        /// </summary>
        public string linhainicial { get; set; }
        public string ncontador { get; set; }
        public string template { get; set; }
        public string campochave { get; set; }
        public string camporesult { get; set; }
        public string campoarray { get; set; }
        public string incremento { get; set; }
        public string separador { get; set; }
        public string parameters { get; set; }
        public string pheader { get; set; }
        public string cstring { get; set; }
        public string mask_data { get; set; }
        /// <summary>
        /// bget, btoken and mysql_ssl_none read false whenever they are never assigned.
        /// </summary>
        public bool bget { get; set; }
        public bool btoken { get; set; }
        public bool mysql_ssl_none { get; set; }
        public string autenticacao { get; set; }
        public string depara { get; set; }
    }

    public class GoogleApi
    {
        public string googleClientId { get; set; }
        public string googleClientSecret { get; set; }
        public string googleUrlRedirect { get; set; }
        public bool allowUserReconnect { get; set; }
        /// <summary>
        /// reconnectUsers starts null rather than as an empty list, so any reader must handle null
        /// before iterating.
        /// </summary>
        public List<string> reconnectUsers { get; set; }
    }

    public class BeltaroIntegrationConfig
    {
        public string endpoint { get; set; }
        public string usuario { get; set; }
        public string senha { get; set; }
        public string portal { get; set; }
        public string chave { get; set; }
        public string grupo { get; set; }
    }

    public class MicrosoftIntegrationConfig
    {
        public string provider { get; set; }
        public string tenantId { get; set; }
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string siteId { get; set; }
        public string driveId { get; set; }
    }

    public class OneDrivePersonalConfig
    {
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string redirectUri { get; set; }
    }

    /// <summary>
    /// Every string here starts as "", so an unset field reads as empty rather than null.
    /// DataInicio and DataFim are strings, so no date format is enforced by this type.
    /// </summary>
    public sealed class JsonRawExportInput
    {
        public string Nome { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string DataInicio { get; set; } = "";
        public string DataFim { get; set; } = "";
        public string Variacao { get; set; } = "";
    }

    public sealed class JsonScheduleInput
    {
        public string Nome { get; set; } = "";
        public string Usuario { get; set; } = "";
        public string Cron { get; set; } = "";
        public string EmailLog { get; set; } = "";
        public string Execucao { get; set; } = "";
        /// <summary>
        /// The nullable type keeps "not given" (null) distinct from an explicit false; the two
        /// plain bools below cannot tell those cases apart.
        /// </summary>
        public bool? ReconcilePeriod { get; set; }
        /// <summary>
        /// ExecutarAgora and ConfirmarLimpeza both stay false unless a caller sets them to true.
        /// </summary>
        public bool ExecutarAgora { get; set; } = false;
        public bool ConfirmarLimpeza { get; set; } = false;
    }

    /// <summary>
    /// Has the same allowUserReconnect and reconnectUsers pair as GoogleApi. Unlike the two Json
    /// input classes above, its strings have no default and stay null until set.
    /// </summary>
    public sealed class MarketingIntegrationConfig
    {
        public string provider { get; set; }
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public string redirectUri { get; set; }
        public string token { get; set; }
        public bool allowUserReconnect { get; set; }
        public List<string> reconnectUsers { get; set; }
    }
}

/*
 * Prepares the data for a settings page and renders its default view. It reads appearance options
 * from config.ini and resolves the module and login from the query string, then the form, then the
 * context store. It stops early with a redirect or plain text when there is no login, the license
 * check fails or the session lacks its admin flag. It then loads stored settings from the config
 * table into ViewBag and builds option lists for database types, model names and companies. It
 * assembles a user dropdown from several sources, with the user list built up in sequence, and
 * adds tooltip texts serialized as JSON.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    using System;
    using Microsoft.AspNetCore.Cors;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.OleDb;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.InteropServices;
    using System.Runtime.Loader;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using System.Web;

    using Docnet.Core;
    using Docnet.Core.Models;
    using ExcelDataReader;
    using Hangfire;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Primitives;
    using Microsoft.Extensions.Hosting;

    using RestSharp;
    using Microsoft.AspNetCore.Http.Features;

    using TelleNo.Architecture;
    using TelleNo.Architecture.Web;
    using DevExpress.XtraReports.UI;
    using System.DirectoryServices;

    public partial class ConfiguracoesController : BaseController
    {
        /// <summary>
        /// Answers both GET and POST with CORS disabled. When usuario matches an item in the user
        /// dropdown, that item is marked selected. Returns the view, a redirect to the exit action
        /// when no login resolves or the session check fails, or plain text when the license check
        /// returns its failure code.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [DisableCors]
        public IActionResult Funcionalidades(string usuario)
        {
            string modulo;
            string senha = "";
            string login = cread(mpathr() + "//config.ini", ContextManager.GetValue("login") + "_ultempresa", "", 0);
            List<SelectListItem> listEmpresa = new SelectList("").ToList();

            string transp;
            // loadingtransp is read as a whole-number percentage and stored as a fraction, so "40"
            // becomes 0.4. Only blank text is skipped, so any other non-numeric value makes
            // int.Parse throw a FormatException.
            transp = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();
            if (transp != "")
            {
                ViewBag.transp = int.Parse(transp) / 100.0;
            }

            // The literal "BI Web" is passed as cread's fallback argument for the label text.
            transp = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = transp;

            // ViewBag.tema is set only for a non-blank value, so the view sees null when the key
            // is empty.
            transp = cread(mpathr() + "//config.ini", "tema", "", 0).Trim();
            if (transp != "")
            {
                ViewBag.tema = transp;
            }
            transp = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();

            if (transp != "")
            {
                // ColorConverter accepts named colors and hex text, so "#FF8000" gives r=255,
                // g=128, bx=0. Text it cannot parse throws rather than returning null.
                System.Drawing.ColorConverter conv1 = new System.Drawing.ColorConverter();
                object colorcc0 = conv1.ConvertFromString(transp);
                if (colorcc0 != null)
                {
                    Color scor0 = (Color)colorcc0;

                    ViewBag.r = scor0.R;
                    ViewBag.g = scor0.G;
                    ViewBag.bx = scor0.B;

                }


            }

            // These defaults hide the counter and license blocks and show the configuration and
            // favorites menus. The checks below may change them.
            ViewBag.ccVisible = false;
            ViewBag.qtdusuariosVisible = false;
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mfavVisible = true;
            ViewBag.licencVisible = false;



            string db = cread(mpathr() + "//config.ini", "conexao32e", "conexao64e", 0);
            db = db + mpathr() + "//estatistica.mdb";
            // IndexOf(...) + 1 > 0 works as a contains test on the scheme-and-host string. The
            // licensing and history link targets are set only when that fragment is present and
            // stay unset otherwise.
            if ((string.Format("{0}://{1}", Request.Scheme, Request.Host).IndexOf("62102") + 1 > 0))
            {
                ViewBag.licenc1Href = "licenciamento";
                ViewBag.licenc2Href = "licenciamento";
                ViewBag.A2Href = "Historico";


            }



            // A missing query key gives StringValues.Empty, whose ToString() is an empty string,
            // so these three values are never null. The query string overwrites the earlier config
            // value of login.
            modulo = Request.Query["modulo"].ToString();

            senha = Request.Query["senha"].ToString();

            login = Request.Query["login"].ToString();



            //POST
            if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
            {
                // Request.Form is read only after HasFormContentType is confirmed, because reading
                // it on a non-form request throws. Form values fill in only what the query left
                // blank. modulo falls back to hmodulo, and senha falls back to the context value.
                if (modulo == "")
                {
                    modulo = Request.Form["modulo"].ToString();
                }
                if (modulo.Trim() == "")
                {
                    modulo = Request.Form["hmodulo"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = Request.Form["senha"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = ContextManager.GetValue("senha") ?? string.Empty;
                }
                if (login.Trim() == "")
                {
                    login = Request.Form["login"].ToString();
                }

            }




            // The context store is the last source, so the order is query, then form, then
            // context. For example, a request with no login in the query or form uses the login
            // already held in context.
            if (modulo == "")
            {
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;
            }

            if (login.Trim() == "")
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
            }

            // With no login from any source, the page is not built and the user is sent to the
            // exit action.
            if (string.IsNullOrEmpty(login))
            {

                return RedirectToAction("Modulos_sair");
            }

            ViewBag.usuario = login;
            // This compares the context login, not the resolved one, with an ordinal test, so
            // "Master" gives false.
            ViewBag.EhMaster = string.Equals(ContextManager.GetValue("login"), "master", StringComparison.Ordinal);

            if (validacao() == "-2")
            {
                return Content("Licenciamento inválido.");
            }

            ViewBag.Login = login;
            // The non-short-circuit & evaluates all three lookups. The configuration and companies
            // menus are hidden unless the context login is adm or master, or the multi flag is
            // exactly "true".
            if (ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master" & ContextManager.GetValue("multi") != "true")
            {
                ViewBag.mconfiguracoesVisible = false;
                ViewBag.mempresasVisible = false;
            }



            listEmpresa.Insert(0, new SelectListItem { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });




            // A stored "./img/u.png" becomes "~/img/u.png", the app-relative form passed to
            // ArquivoDoSiteExiste. When the file is absent, a default image is used, and both
            // branches use a 45x45 size.
            string img = readu("logo", login);
            img = img.Replace("./", "~/");

            if (ArquivoDoSiteExiste(img))
            {
                ViewBag.imgUsuarioImageUrl = img;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }



            // These hold CSS display values. "none" hides the update blocks, and only a master
            // login turns the login-update block to "block".
            ViewBag.atualizar = "none";

            ViewBag.atualizarlogin = "none";

            if ((login == "master" || login == "master"))
            {
                ViewBag.atualizarlogin = "block";
            }

            ViewBag.username = cread(mpathr() + "/config.ini", "username", "", 0);


            string mUrlAtualizacao = "https://www.atualizacoes.example:8087";
            string mArquivoInstalacao = mUrlAtualizacao + "/FenraVel Setup WebIA.zip";
            string mVersaoPlataforma = " Versão IA ";

            BiWebIaServiceInfo biWebIaService;
            // The update block is shown only on non-Windows hosts, where the Linux archive name
            // and the detected service details are used.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                mArquivoInstalacao = mUrlAtualizacao + "/BIWebIALinux.zip";
                mVersaoPlataforma += "- Linux " + GetLinuxVersion();
                ViewBag.atualizar = "block";
                biWebIaService = BiWebIaDetector.Detect();
                if (!biWebIaService.Found)
                {
                    ViewBag.serviceName = "";
                    ViewBag.pastaBI = "";
                }
                else
                {
                    ViewBag.serviceName = biWebIaService.ServiceName;
                    // Trailing separators are trimmed first so that GetParent climbs one level.
                    // "/opt/bi/app/" becomes "/opt/bi/app", whose parent is "/opt/bi". Without the
                    // trim, GetParent would return "/opt/bi/app". GetParent returns null for a
                    // root path, and the ?. then leaves pastaBI null.
                    var workingDirectory = biWebIaService.WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var parentDirectory = Directory.GetParent(workingDirectory)?.FullName;
                    ViewBag.pastaBI = parentDirectory;
                }
            }
            else // Windows
            {
                // On Windows, the archive name and OS suffix differ, and the update block keeps
                // its hidden default.
                mArquivoInstalacao = mUrlAtualizacao + "/FenraVel Setup Web IA.zip";
                mVersaoPlataforma += "- Windows " + GetOSVersion();
            }

            FileInfo biWebIaFile = new FileInfo(mpathr() + "/BIWebIA.dll");
            // In Development, the version date comes from the debug build output instead of the
            // app root.
            if (Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions.IsDevelopment(_env))
            {
                biWebIaFile = new FileInfo(mpathr() + "/bin/Debug/net8.0/BIWebIA.dll");
            }

            // ServicePointManager is static, so this sets the protocol for the whole process and
            // not just this request.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string cultureName = "pt-BR";
            var culture = new System.Globalization.CultureInfo(cultureName);
            // The fixed pt-BR culture and the dd/MM/yyyy HH:mm pattern keep the label format
            // independent of the server's culture. If the DLL file does not exist, FileInfo
            // reports the 1601 placeholder date, adjusted to local time.
            ViewBag.LabelatualText = "Versão atual: " + biWebIaFile.LastWriteTime.ToString("dd/MM/yyyy HH:mm", culture) + mVersaoPlataforma;



            string raiz = mpath("");
            // The tooltip receives the full deciphered name before truncation. A 20-character name
            // is cut to its first 15 characters plus "...".
            string vamigavel = decifrar(readu("amigavel", login), false, false, "");
            ViewBag.Lblusuariotooltip = vamigavel;

            if (vamigavel.Length > 15)
            {
                vamigavel = vamigavel.Substring(0, 15) + "...";
            }

            // VisualBasic Strings.Trim returns an empty string for null, so an unset label already
            // passes the first test and takes the context login.
            if (Microsoft.VisualBasic.Strings.Trim(ViewBag.lblusuarioText) == "" || ViewBag.lblusuarioText == null)
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            // This runs after the version data is computed. A session whose adm value is not
            // exactly "sim" is redirected to the exit action.
            if (Session("adm") != "sim")
            {
                ViewBag.MensagemNotificacao = msg("Houve perda de sessão por login com outro usuário, por favor, refaça o login!", "erro");
                return RedirectToAction("modulos_sair");
            }


            // Each appended segment ends with a comma so the names stay separated when joined. For
            // example, "urlmodulos," plus "url_WS" keeps the two names apart. The view receives
            // these as comma-separated name lists: text fields here, checkbox fields in Ccheck,
            // and additional fields in CamposExtras.
            string campos = "linkexpirar,tutorial,urlmodulos,";
            campos += "url_WS,chave_WS,chavepropria_WS,contrachave_ws,perm_query,perm_result,perm_msg,";
            campos += "perm_tipo,perm_conexao,perm_empresa,tcompartilhar,gptkey,exigirdias,antkey,geminikey,ddlTipoIntegracaoWhatsApp,zapiUrl,zapiClientToken,zapiInstanceId,zapiInstanceToken,uazapiUrl,uazapiInstanceToken,metaPhoneNumberId,metaAccessToken,metaWebhookVerifyToken,metaApiVersion,modelogpt,modeloant,modelogemini,deepkey,modelodeep,msessao";
            ViewBag.Campos = campos;


            string campos2 = "mlog,laplicacao,loginsenhaadm,habilitar,somentecomcenario,nlink,psessao,liberarcaracter,";
            campos2 += "ealterarsenha,compartilhar,cbaceite,naurl,ativar_WS,perm_querylogin,desativaria,esqueceu,backup,df2,bcumulativo,modoside,tres,lderruba,desativarcachedashboard";
            ViewBag.Ccheck = campos2;

            string extras = "metaAppSecret,metaWabaId,metaTemplateAlerta,metaTemplateIdioma,esforcogpt";
            ViewBag.CamposExtras = extras;


            // new SelectList("") enumerates the characters of the empty string, so it yields an
            // empty list. The five database types are then inserted in a fixed order.
            var listTipo = new SelectList("").ToList();
            listTipo.Insert(0, new SelectListItem { Value = "SQLite", Text = "SQLite" });
            listTipo.Insert(1, new SelectListItem { Value = "SQL", Text = "SQL" });
            listTipo.Insert(2, new SelectListItem { Value = "Oracle", Text = "Oracle" });
            listTipo.Insert(3, new SelectListItem { Value = "MySQL", Text = "MySQL" });
            listTipo.Insert(4, new SelectListItem { Value = "Postgre", Text = "Postgre" });

            // Each model list starts with a single blank option. It is replaced only when the
            // config table below returns rows.
            ViewBag.modelogpt = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "" }
            };
            ViewBag.modeloant = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "" }
            };
            ViewBag.modelogemini = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "" }
            };
            ViewBag.modelodeep = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "" }
            };

            //  POPULANDO OS CAMPOS
            DataTable ctela = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite", "", "", 0, null, "", false);

            // When the query returns null or no rows, none of these ViewBag fields are set, and
            // the placeholder lists above stay in place.
            if (!(ctela == null) && ctela.Rows.Count > 0)
            {
                // Each value is looked up in the loaded config table through le_config, which is
                // given the key and the names of the key and value columns.
                ViewBag.linkexpirar = le_config("linkexpirar", ctela, "key", "value");
                ViewBag.tutorial = le_config("tutorial", ctela, "key", "value");
                ViewBag.MenuGroupsStartOpen = le_config("MenuGroupsStartOpen", ctela, "key", "value");
                ViewBag.urlmodulos = le_config("urlmodulos", ctela, "key", "value");
                ViewBag.ur_WS = le_config("url_WS", ctela, "key", "value");
                ViewBag.chave_WS = le_config("chave_WS", ctela, "key", "value");
                ViewBag.chavepropria_WS = le_config("chavepropria_WS", ctela, "key", "value");
                ViewBag.contrachave_ws = le_config("contrachave_ws", ctela, "key", "value");
                ViewBag.perm_query = le_config("perm_query", ctela, "key", "value");
                ViewBag.perm_result = le_config("perm_result", ctela, "key", "value");
                ViewBag.perm_msg = le_config("perm_msg", ctela, "key", "value");
                ViewBag.perm_conexao = le_config("perm_conexao", ctela, "key", "value");
                ViewBag.tcompartilhar = le_config("tcompartilhar", ctela, "key", "value");
                ViewBag.gptkey = le_config("gptkey", ctela, "key", "value");
                ViewBag.antkey = le_config("antkey", ctela, "key", "value");
                ViewBag.geminikey = le_config("geminikey", ctela, "key", "value");
                ViewBag.deepkey = le_config("deepkey", ctela, "key", "value");
                // The four model names are kept in locals because they feed the list builders
                // below rather than going straight to the view.
                string modeloant = le_config("modeloant", ctela, "key", "value");
                string modelogemini = le_config("modelogemini", ctela, "key", "value");
                string modelodeep = le_config("modelodeep", ctela, "key", "value");
                string modelogpt = le_config("modelogpt", ctela, "key", "value");

                ViewBag.esforcogpt = le_config("esforcogpt", ctela, "key", "value");
                // When no GPT model is stored, the effort options are built for a fixed default
                // model name instead of an empty one.
                ViewBag.esforcosGpt = DashboardIaModelOptions.Efforts(string.IsNullOrWhiteSpace(modelogpt) ? "gpt-5.6-luna" : modelogpt);
                // Each model list is built by CriarListaModelos from an empty base array and the
                // stored value for that provider.
                ViewBag.modelogpt = CriarListaModelos(Array.Empty<string>(), modelogpt);
                ViewBag.modeloant = CriarListaModelos(Array.Empty<string>(), modeloant);
                ViewBag.modelogemini = CriarListaModelos(Array.Empty<string>(), modelogemini);
                ViewBag.modelodeep = CriarListaModelos(Array.Empty<string>(), modelodeep);
                ViewBag.desativaria = le_config("desativaria", ctela, "key", "value");
                // snull is given "" as its fallback so that these messaging fields reach the view
                // as strings rather than nulls.
                ViewBag.tipoIntegracaoWhatsApp = snull(le_config("ddltipoIntegracaoWhatsApp", ctela, "key", "value"), "");
                ViewBag.zapiUrl = snull(le_config("zapiUrl", ctela, "key", "value"), "");
                ViewBag.zapiClientToken = snull(le_config("zapiClientToken", ctela, "key", "value"), "");
                ViewBag.zapiInstanceId = snull(le_config("zapiInstanceId", ctela, "key", "value"), "");
                ViewBag.zapiInstanceToken = snull(le_config("zapiInstanceToken", ctela, "key", "value"), "");
                ViewBag.uazapiUrl = snull(le_config("uazapiUrl", ctela, "key", "value"), "");
                ViewBag.uazapiInstanceToken = snull(le_config("uazapiInstanceToken", ctela, "key", "value"), "");
                ViewBag.metaPhoneNumberId = snull(le_config("metaPhoneNumberId", ctela, "key", "value"), "");
                ViewBag.metaAccessToken = snull(le_config("metaAccessToken", ctela, "key", "value"), "");
                ViewBag.metaWebhookVerifyToken = snull(le_config("metaWebhookVerifyToken", ctela, "key", "value"), "");
                ViewBag.metaApiVersion = snull(le_config("metaApiVersion", ctela, "key", "value"), "");
                ViewBag.metaAppSecret = snull(le_config("metaAppSecret", ctela, "key", "value"), "");
                ViewBag.metaWabaId = snull(le_config("metaWabaId", ctela, "key", "value"), "");
                ViewBag.metaTemplateAlerta = snull(le_config("metaTemplateAlerta", ctela, "key", "value"), "");
                ViewBag.metaTemplateIdioma = snull(le_config("metaTemplateIdioma", ctela, "key", "value"), "");
                ViewBag.mlog = le_config("mlog", ctela, "key", "value");
                ViewBag.laplicacao = le_config("laplicacao", ctela, "key", "value");
                ViewBag.lderruba = le_config("lderruba", ctela, "key", "value");
                ViewBag.loginsenhaadm = le_config("loginsenhaadm", ctela, "key", "value");
                ViewBag.df2 = le_config("df2", ctela, "key", "value");
                ViewBag.tres = le_config("tres", ctela, "key", "value");
                ViewBag.habilitar = le_config("habilitar", ctela, "key", "value");
                ViewBag.somentecomcenario = le_config("somentecomcenario", ctela, "key", "value");
                ViewBag.nlink = le_config("nlink", ctela, "key", "value");
                ViewBag.liberarcaracter = le_config("liberarcaracter", ctela, "key", "value");
                ViewBag.psessao = le_config("psessao", ctela, "key", "value");
                ViewBag.msessao = le_config("msessao", ctela, "key", "value");
                ViewBag.esqueceu = le_config("esqueceu", ctela, "key", "value");
                ViewBag.backup = le_config("backup", ctela, "key", "value");
                ViewBag.ealterarsenha = le_config("ealterarsenha", ctela, "key", "value");
                ViewBag.exigirdias = le_config("exigirdias", ctela, "key", "value");
                ViewBag.compartilhar = le_config("compartilhar", ctela, "key", "value");
                ViewBag.cbaceite = le_config("cbaceite", ctela, "key", "value");
                ViewBag.modoside = le_config("modoside", ctela, "key", "value");
                ViewBag.desativarcachedashboard = le_config("desativarcachedashboard", ctela, "key", "value");
                ViewBag.naurl = le_config("naurl", ctela, "key", "value");
                ViewBag.bcumulativo = le_config("bcumulativo", ctela, "key", "value");
                ViewBag.ativar_WS = le_config("ativar_WS", ctela, "key", "value");
                ViewBag.perm_querylogin = le_config("perm_querylogin", ctela, "key", "value");

            }



            var listEmps = new SelectList("").ToList();
            // reademps returns a comma-separated list. It is sorted before trimming, so leading
            // spaces affect the order. "beta,alfa," yields the options blank, "alfa" and "beta",
            // because the empty piece is skipped and the blank option is added separately.
            string emps = reademps();

            string[] emp0 = emps.Split(",");
            Array.Sort(emp0);
            listEmps.Insert(0, new SelectListItem { Value = "", Text = "" });
            for (int i = 0; i <= emp0.Length - 1; i++)
            {
                if (emp0[i].Trim() != "")
                {
                    listEmps.Insert(listEmps.Count(), new SelectListItem { Value = emp0[i].Trim(), Text = emp0[i].Trim() });
                }
            }

            // perm_tipo is deciphered before it selects a database type, while perm_empresa is
            // used as stored. Both calls read ctela outside the row check above.
            string perm_tipo = decifrar(le_config("perm_tipo", ctela, "key", "value"), false, false, "");
            string perm_empresa = le_config("perm_empresa", ctela, "key", "value");

            ViewBag.perm_tipo = new SelectList(listTipo, "Value", "Text", perm_tipo);
            ViewBag.perm_empresa = new SelectList(listEmps, "Value", "Text", perm_empresa);

            // The user list starts with a blank entry, adm and master. Entries from the directory,
            // the external query, the multi users and the other users are then appended in that
            // order, with no de-duplication.
            string emp = ContextManager.GetValue("lempresa") ?? string.Empty;
            List<SelectListItem> items = new SelectList("").ToList();
            items.Add(new SelectListItem { Text = Microsoft.VisualBasic.Strings.Trim(""), Value = Microsoft.VisualBasic.Strings.Trim(""), Selected = false });

            items.Insert(1, new SelectListItem { Value = "adm", Text = "adm" });
            items.Insert(2, new SelectListItem { Value = "master", Text = "master" });

            string extra1 = "";
            string vdominio_ad = decifrar(Microsoft.VisualBasic.Strings.Trim(cread(mpathr() + "/config.ini", "dominio_ad", "", 0)), false, false, "");

            // The directory lookup runs only on Windows and only when the deciphered dominio_ad
            // setting is non-empty.
            if (System.OperatingSystem.IsWindows() && !string.IsNullOrEmpty(vdominio_ad))
            {
                try
                {
                    string domain = vdominio_ad != null ? vdominio_ad.ToString() : string.Empty;
                    string domainPath = "LDAP://";
                    if (string.IsNullOrEmpty(domain))
                    {
                        domain = Environment.UserDomainName;
                    }


                    DirectoryEntry directoryEntry = new DirectoryEntry(domainPath + domain);

                    // The filter matches person user objects, and the results are sorted ascending
                    // by login name. Each match is added with its login as both text and value.
                    DirectorySearcher searcher = new DirectorySearcher(directoryEntry)
                    {
                        Filter = "(&(objectClass=user)(objectCategory=person))",
                        PropertiesToLoad = {
                            "cn", // Common Name (nome completo)
                            "userPrincipalName", // E-mail
                            "sAMAccountName", // Nome de login
                            "mail" // E-mail alternativo
                        },
                        Sort = new SortOption("sAMAccountName", SortDirection.Ascending)
                    };

                    string links = mpathr() + "/" + emp;

                    foreach (SearchResult result in searcher.FindAll())
                    {
                        // Obtendo as propriedades desejadas
                        string samAccountName = result.Properties["sAMAccountName"][0].ToString();

                        if (samAccountName != null && samAccountName != "")
                        {
                            string amigavel;

                            amigavel = decifrar(Microsoft.VisualBasic.Strings.Trim(readu("amigavel", samAccountName)), false, false, "");
                            if (amigavel == "")
                            {
                                amigavel = samAccountName;
                            }

                            items.Add(new SelectListItem { Text = Microsoft.VisualBasic.Strings.Trim(samAccountName), Value = Microsoft.VisualBasic.Strings.Trim(samAccountName), Selected = false });
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any directory failure is shown in the limit message area instead of aborting
                    // the page.
                    ViewBag.limiteInnerText = "Erro ao conectar no AD: " + ex.Message;
                    ViewBag.limiteVisible = true;
                }
            }

            // All three settings for the current company must be non-blank to query the external
            // user source. When they are, the delete buttons are hidden.
            string userGroup = obtem_externo("sql_externocad", emp);
            string conexao_externo = obtem_externo("conexao_externo", emp);
            string tipo_externo = obtem_externo("tipo_externo", emp);


            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(userGroup)) & !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(conexao_externo)) & !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(tipo_externo)))
            {
                ViewBag.btnExcluircliVisible = false;
                ViewBag.btnExcluiradmVisible = false;
                // Single quotes are doubled before substitution, so O'Neil becomes O''Neil in the
                // query text.
                userGroup = userGroup.Replace("#login#", (ContextManager.GetValue("login") ?? "").Replace("'", "''"));
                userGroup = userGroup.Replace("#senha#", (ContextManager.GetValue("senha") ?? "").Replace("'", "''"));

                // The token "path" in the connection string is replaced with mpathr() before the
                // query runs.
                DataTable cGroup = ExecutaSQLDataTable(userGroup, conexao_externo.Replace("path", mpathr()), tipo_externo, "", "", 0, null, "", false);

                if (!(cGroup == null))
                {
                    for (int i = 0, loopTo = cGroup.Rows.Count - 1; i <= loopTo; i++)
                    {
                        string login0 = "";
                        // A missing login column is caught and leaves login0 empty, so that row is
                        // skipped at the check further down.
                        try { login0 = Microsoft.VisualBasic.Strings.Trim(cGroup.Rows[i]["login"].ToString()); }
                        catch (Exception) { }

                        // The friendly name comes from readu and falls back to the login itself.
                        string amigavelE = decifrar(Microsoft.VisualBasic.Strings.Trim(readu("amigavel", login0)), false, false, "");
                        if (amigavelE == "")
                        {
                            amigavelE = login0;
                        }


                        if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(amigavelE)))
                        {
                            try { amigavelE = Microsoft.VisualBasic.Strings.Trim(cGroup.Rows[i]["nomeamigavel"].ToString()); }
                            catch (Exception)
                            {
                            }
                        }

                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(login0)))
                        {
                            items.Add(new SelectListItem { Text = Microsoft.VisualBasic.Strings.Trim(amigavelE), Value = Microsoft.VisualBasic.Strings.Trim(login0), Selected = false });
                        }
                    }
                }
            }

            if (((emp != null) && emp != ""))
            {
                // The filter limits the non-multi users to the current company or to rows with an
                // empty company. Company "A'B" gives " and (empresa='A''B' or empresa='')".
                extra1 = " and (empresa='" + emp.Replace("'", "''") + "' or empresa='')";
            }

            string sqlc;
            DataTable cg;

            // Users with multi = 'True' are added with no company filter. Their login and friendly
            // name are both deciphered.
            sqlc = "Select * from usuarios where multi = 'True'";
            cg = ExecutaSQLDataTable(sqlc, fconexaou(), "sqlite", "", "", 0, null, "", false);
            for (int i = 0, loopTo = (cg?.Rows.Count ?? 0) - 1; i <= loopTo; i++)
            {
                string login01 = decifrar(cg.Rows[i]["usuario"].ToString(), false, false, "");
                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(login01)))
                {
                    string amigavel = decifrar(cg.Rows[i]["amigavel"].ToString(), false, false, "");
                    if (amigavel == "")
                    {
                        amigavel = login01;
                    }
                    items.Add(new SelectListItem { Text = Microsoft.VisualBasic.Strings.Trim(amigavel), Value = Microsoft.VisualBasic.Strings.Trim(login01), Selected = false });
                }
            }

            sqlc = "Select * from usuarios where multi <> 'True'" + extra1;
            cg = ExecutaSQLDataTable(sqlc, fconexaou(), "sqlite", "", "", 0, null, "", false);
            for (int i = 0, loopTo1 = (cg?.Rows.Count ?? 0) - 1; i <= loopTo1; i++)
            {
                string login02 = decifrar(cg.Rows[i]["usuario"].ToString(), false, false, "");
                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(login02)))
                {
                    string empresa1 = decifrar(cg.Rows[i]["empresa"].ToString(), false, false, "");
                    string links = mpathr() + "/" + emp;
                    string acesso_adm = "";
                    string padmin = cg.Rows[i]["adm"].ToString();
                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(padmin)))
                    {
                        acesso_adm = padmin;
                    }
                    // Only "true" or "sim" maps to Administrador. "criador" and "usuario" then
                    // override the label, and anything else, including blank, stays Cliente.
                    if (padmin == "true" | padmin == "sim")
                    {
                        acesso_adm = "Administrador";
                    }
                    else
                    {
                        acesso_adm = "Cliente";
                    }

                    if (padmin == "criador")
                    {
                        acesso_adm = "Criador";
                    }

                    if (padmin == "usuario")
                    {
                        acesso_adm = "Usuario";
                    }

                    string amigavel = decifrar(cg.Rows[i]["amigavel"].ToString(), false, false, "");
                    if (amigavel == "")
                    {
                        amigavel = login02;
                    }

                    string primacesso = cread(mpathr() + "/config.ini", login02 + "_primacesso", "", 0);

                    string qcriador = cg.Rows[i]["ucriador"].ToString();

                    // By De Morgan, a row is dropped here only when all three conditions hold.
                    // First, it has a creator and is not the current login. Second, it is an
                    // administrator. Third, the creator is not the current login and the current
                    // login is neither adm nor master. For example, user X viewing an
                    // administrator created by Y does not see that administrator.
                    if (!(!string.IsNullOrEmpty(qcriador) & login02 != ContextManager.GetValue("login")) || !(padmin == "true" | padmin == "sim") || !(qcriador != ContextManager.GetValue("login") & ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master"))
                    {
                        // When the context adm value is "usuario", rows that have a creator and
                        // the Cliente label are dropped. Every other combination is added.
                        if (!(ContextManager.GetValue("adm") == "usuario") || !(string.IsNullOrEmpty(qcriador) | acesso_adm != "Cliente"))
                        {
                            items.Add(new SelectListItem { Text = amigavel.Trim(), Value = login02.Trim(), Selected = false });
                        }
                    }
                }
            }

            if (usuario != null && usuario != "")
            {
                // The first item whose value equals usuario is marked, so a duplicated login marks
                // only its earliest entry.
                var def = items?.Where(x => x.Value == usuario).FirstOrDefault();
                if (def != null)
                {
                    def.Selected = true;
                }
            }
            ViewBag.usuariolog = usuario;

            // The dropdown is built with Value and Text as the field names and without a separate
            // selected value.
            ViewBag.ddlusuariolog = new SelectList(items, "Value", "Text");

            var dicionarioTooltips = new Dictionary<string, string>();
            try
            {
                string dic = System.IO.Directory.GetCurrentDirectory();
                string caminhoDicionario = Path.Combine(dic, "tooltips.txt");
                string caminhoDicionarioWWW = Path.Combine(dic, "wwwroot", "tooltips.txt");
                // The file in the working directory takes precedence, with wwwroot/tooltips.txt as
                // the fallback.
                string arquivoSelecionado = System.IO.File.Exists(caminhoDicionario) ? caminhoDicionario : caminhoDicionarioWWW;

                if (System.IO.File.Exists(arquivoSelecionado))
                {
                    foreach (var linha in System.IO.File.ReadAllLines(arquivoSelecionado))
                    {
                        // Each line splits at its first colon only, so "campo: texto: mais" gives
                        // the key "campo" and the value "texto: mais". Lines without a colon are
                        // ignored, and a repeated key keeps its last value.
                        var partes = linha.Split(new[] { ':' }, 2);
                        if (partes.Length == 2)
                        {
                            var chave = partes[0].Trim();
                            var valor = partes[1].Trim();
                            dicionarioTooltips[chave] = valor;
                        }
                    }
                }
            }
            catch { }

            // An empty dictionary serializes as "{}", so the view always receives valid JSON.
            ViewBag.TooltipsJson = Newtonsoft.Json.JsonConvert.SerializeObject(dicionarioTooltips);

            return View();

        }

    }
}

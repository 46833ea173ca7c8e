/*
 * Loads one saved connection record for the connection edit screen and copies its settings into
 * ViewBag for the view. carrega looks the row up in the sqlite conexoes table by name, company and
 * the usuario query parameter. It decrypts the credential columns through decifrar and unpacks the
 * cstring JSON for the Excel cloud, Beltaro - Fendatra and marketing types. It then picks the
 * selected connection type, letting the vtipoconexao argument override the stored tipo, and passes
 * that type to ajustatela. It reads ViewBag.tipoconexao as a SelectList, so the type selection
 * only happens when that value was filled before the call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Claims;
using System.Linq;
using System.Web;

using DevExpress.DataAccess.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Reflection.Emit;
using DevExpress.Xpo;
using Hangfire;

using System.Net.Http;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Routing;
using RestSharp;

using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.ReportDesigner;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using Microsoft.Extensions.Primitives;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        public void carrega(string nome, string lempresa, string vtipoconexao)
        {
            if (nome == null) { nome = ""; }
            // The raw value is stored before the ",," suffix is stripped, so "Vendas,,2" is kept
            // whole in ContextManager while the lookup below uses "Vendas".
            ContextManager.SetValue("nomeConexao", nome);
            var search = nome.Split(",,");
            nome = search[0].Trim();

            // disabl becomes true whenever a name was given, whether or not a matching row exists.
            ViewBag.disabl = false;
            if (!String.IsNullOrEmpty(nome))
                ViewBag.disabl = true;

            // new SelectList(string.Empty) enumerates the characters of an empty string, so the
            // list starts empty and the inserts fill indexes 0 to 3 in order, with a blank entry
            // first.
            List<SelectListItem> templatesError = new SelectList(string.Empty).ToList();
            templatesError.Insert(0, new SelectListItem { Value = "", Text = "" });
            templatesError.Insert(1, new SelectListItem { Value = "Jira", Text = "Jira" });
            templatesError.Insert(2, new SelectListItem { Value = "Detalhes Computadores", Text = "Detalhes Computadores" });
            templatesError.Insert(3, new SelectListItem { Value = "Pipefy", Text = "Pipefy" });

            // The user filter comes from the query string, not from the parameters; when it is
            // absent the empty string matches only rows stored with usuario=''.
            string usuario = Request.Query.ContainsKey("usuario") ? Request.Query["usuario"].ToString() : string.Empty;
            // Single quotes are doubled inside each value, so O'Brien becomes O''Brien. A null
            // lempresa concatenates as nothing, making the filter empresa=''. When several rows
            // match, only row 0 is used below.
            DataTable dt = ExecutaSQLDataTable("Select * from conexoes where nome='" + nome.Replace("'", "''") + "' and empresa='" + lempresa?.Replace("'", "''") + "' and usuario='" + usuario.Replace("'", "''") + "'", fconexaocon(), "sqlite", "", "", 0, null);
            ViewBag.nome = nome;

            // With no match or a null table, none of the field values are set and only the type
            // preselection in the else branch runs.
            if (dt != null && dt.Rows.Count > 0)
            {
                ViewBag.nomedis = "disabled";
                ViewBag.json_options = (dt.Columns.Contains("json_options")) ? snull(dt.Rows[0]["json_options"]) : "";
                ViewBag.json_cron = (dt.Columns.Contains("json_cron")) ? snull(dt.Rows[0]["json_cron"]) : "";
                ViewBag.json_log_email = (dt.Columns.Contains("json_log_email")) ? snull(dt.Rows[0]["json_log_email"]) : "";
                
                ViewBag.usuariodis = "disabled";
                ViewBag.tipodis = "disabled";

                // These four columns and cstring are passed through decifrar before reaching the
                // view, while the other columns only go through snull.
                ViewBag.servidor = this.decifrar(snull(dt.Rows[0]["servidor"]));
                ViewBag.datasource = this.decifrar(snull(dt.Rows[0]["datasource"]));
                ViewBag.login = this.decifrar(snull(dt.Rows[0]["login"]));
                ViewBag.senha = this.decifrar(snull(dt.Rows[0]["senha"]));

                ViewBag.linhainicial = snull(dt.Rows[0]["linhainicial"]);
                ViewBag.separador = snull(dt.Rows[0]["separador"]);
                ViewBag.ncontador = snull(dt.Rows[0]["ncontador"]);
                ViewBag.bget = snull(dt.Rows[0]["bget"]);
                ViewBag.btoken = snull(dt.Rows[0]["btoken"]);
                ViewBag.autenticacao = snull(dt.Rows[0]["autenticacao"]);
                ViewBag.campochave = snull(dt.Rows[0]["campochave"]);
                ViewBag.camporesult = snull(dt.Rows[0]["camporesult"]);
                ViewBag.campoarray = snull(dt.Rows[0]["campoarray"]);
                ViewBag.incremento = snull(dt.Rows[0]["incremento"]);
                ViewBag.cstring = this.decifrar(snull(dt.Rows[0]["cstring"]));
                // This flag is computed from the whole row by MySqlConnectionOptions.DisableSsl
                // rather than read from a single column.
                ViewBag.mysql_ssl_none = MySqlConnectionOptions.DisableSsl(dt.Rows[0]);
                ViewBag.parameters = snull(dt.Rows[0]["parameters"]);
                ViewBag.pheader = snull(dt.Rows[0]["pheader"]);
                ViewBag.mask_data = snull(dt.Rows[0]["mask_data"]);
                ViewBag.depara = snull(dt.Rows[0]["depara"]);

                var tipo = snull(dt.Rows[0]["tipo"]);
                // For the three Excel cloud types, cstring holds JSON with siteId, driveId and
                // itemPath, and missing keys become "". servidor is then replaced by itemPath.
                // Malformed JSON is swallowed, which leaves the sp_ values unset and servidor at
                // its decrypted value.
                if (tipo == "Excel - SharePoint" || tipo == "Excel - OneDrive" || tipo == "Excel - OneDrive Pessoal") {
                    try {
                        var jsonString = (string)ViewBag.cstring ?? "";
                        if (!string.IsNullOrEmpty(jsonString)) {
                            var jsonObject = JObject.Parse(jsonString);
                            ViewBag.sp_siteId = jsonObject["siteId"]?.ToString() ?? "";
                            ViewBag.sp_driveId = jsonObject["driveId"]?.ToString() ?? "";
                            ViewBag.sp_itemPath = jsonObject["itemPath"]?.ToString() ?? "";
                            ViewBag.servidor = ViewBag.sp_itemPath;
                        }
                    } catch { }
                }
                if (tipo == "Beltaro - Fendatra")
                {
                    try
                    {
                        // An empty cstring makes Parse throw, which leads to the catch defaults.
                        // Missing keys give a timestamp of "0", empty parametros and an origem of
                        // "online".
                        dynamic pBeltaro = JObject.Parse((string)ViewBag.cstring ?? "{}");
                        ViewBag.beltaro_timestamp = pBeltaro.timestamp != null ? pBeltaro.timestamp.ToString() ?? "0" : "0";
                        ViewBag.beltaro_parametros = pBeltaro.parametros != null ? pBeltaro.parametros.ToString() ?? "" : "";
                        ViewBag.erp_origem = pBeltaro.origem != null ? pBeltaro.origem.ToString() ?? "" : "online";
                        ViewBag.erp_tabela_offline = pBeltaro.tabelaOffline != null ? pBeltaro.tabelaOffline.ToString() ?? "" : "";
                    }
                    catch
                    {
                        // Only timestamp and parametros get defaults on a parse failure;
                        // erp_origem and erp_tabela_offline stay unset.
                        ViewBag.beltaro_timestamp = "0";
                        ViewBag.beltaro_parametros = "";
                    }
                }

                if (MarketingIntegrationApiService.IsMarketingConnection(tipo))
                {
                    try
                    {
                        dynamic pMkt = JObject.Parse((string)ViewBag.cstring ?? "{}");
                        // parametros may be stored as a JSON string or as an object. A string is
                        // taken as is, and anything else is serialized compactly onto one line.
                        ViewBag.marketing_parametros = pMkt["parametros"]?.Type == JTokenType.String ? pMkt["parametros"]?.ToString() ?? "" : pMkt["parametros"]?.ToString(Formatting.None) ?? "";
                        // mapeamento and detalhes fall back to "{}" both when the key is missing
                        // and when parsing fails.
                        ViewBag.marketing_mapeamento = pMkt["mapeamento"]?.ToString(Formatting.None) ?? "{}";
                        ViewBag.marketing_detalhes = pMkt["detalhes"]?.ToString(Formatting.None) ?? "{}";
                        ViewBag.erp_origem = pMkt["origem"]?.ToString() ?? "online";
                        ViewBag.erp_tabela_offline = pMkt["tabelaOffline"]?.ToString() ?? "";
                    }
                    catch
                    {
                        ViewBag.marketing_parametros = "";
                        ViewBag.marketing_mapeamento = "{}";
                        ViewBag.marketing_detalhes = "{}";
                    }
                }

                string vtemplate = snull(dt.Rows[0]["template"]);
                // Marks the template item whose Value equals the stored template. An unknown or
                // empty template matches the blank first item or nothing.
                SelectListItem iselecttemp = templatesError != null ? templatesError.Where(x => x.Value == vtemplate).FirstOrDefault() : null;
                if (iselecttemp != null)
                    iselecttemp.Selected = true;

                SelectList tipoconexoes = ViewBag.tipoconexao as SelectList;
                // The legacy Cobli item is appended only when the saved record is of type Cobli,
                // so that a stored Cobli value has a matching item in the list.
                if (tipo == "Cobli" && tipoconexoes != null)
                {
                    tipoconexoes = new SelectList(
                        tipoconexoes.Concat(new[] { new SelectListItem { Value = "Cobli", Text = "Cobli (legado)" } }),
                        "Value",
                        "Text"
                    );
                }

                // The argument wins over the stored type: a stored type A with vtipoconexao B
                // gives B.
                string tipoconexao = snull(dt.Rows[0]["tipo"]);
                if (!string.IsNullOrEmpty(vtipoconexao)) {
                    tipoconexao = vtipoconexao;
                }

                if (tipoconexao != "") {
                    SelectListItem iselect = tipoconexoes != null ? tipoconexoes.Where(x => x.Value == tipoconexao).FirstOrDefault() : null;
                    // The list is rebuilt with a selected value only when the type exists among
                    // its items. Otherwise the list is stored unchanged, but ajustatela still
                    // receives the type.
                    if (iselect != null)
                        tipoconexoes = new SelectList(tipoconexoes, "Value", "Text", tipoconexao);
                    ViewBag.tipoconexao = tipoconexoes;
                    ajustatela(tipoconexao);
                } else {
                    // With an empty type, ajustatela gets the first item's Text rather than its
                    // Value, and ViewBag.tipoconexao is not reassigned in this branch.
                    var iselect = tipoconexoes != null ? tipoconexoes.FirstOrDefault() : null;
                    if (iselect != null) {
                        ajustatela(iselect.Text);
                    }
                }

            } else {
                // For a name with no saved row, the list is preselected and the screen adjusted
                // only when a type was passed; otherwise ajustatela is not called.
                if ((vtipoconexao != null) && (vtipoconexao != "")) { 
                    SelectList tipoconexoes = ViewBag.tipoconexao as SelectList;                    
                    SelectListItem iselect = tipoconexoes != null ? tipoconexoes.Where(x => x.Value == vtipoconexao).FirstOrDefault() : null;
                    if (iselect != null)
                        tipoconexoes = new SelectList(tipoconexoes, "Value", "Text", vtipoconexao);
                    ViewBag.tipoconexao = tipoconexoes;
                    ajustatela(vtipoconexao);
                }
            }
            // Runs after both branches, so the template dropdown always gets the four fixed
            // entries, even when no row was found.
            ViewBag.template = new SelectList(templatesError, "Value", "Text");
        }
    }
}

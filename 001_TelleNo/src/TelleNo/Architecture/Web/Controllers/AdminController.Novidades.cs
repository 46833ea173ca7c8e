/*
 * Prepares the news panel of the admin area and handles session-related admin actions.
 * CarregarNewsVersao dates the installed main assembly by its file write time and sets ViewBag
 * flags for what an older build lacks. CarregarNewsWhatsApp works out the WhatsApp provider from
 * config.ini and the current company's row, then exposes the matching number. EnsureGruposDb
 * creates the grupos table and seeds it from the group lists stored on applications. RemoveUser
 * and Desconectar end sessions, and Desconectar answers with a RespostaDesconectar wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AdminController : BaseController
    {
        /// <summary>
        /// Compares the assembly's last write time against two cut-offs. A build older than the
        /// first cut-off loses every feature flag. A build between the two keeps components and
        /// agents but still loses WhatsApp, snapshots and checklist, and is marked as needing an
        /// update.
        /// </summary>
        private void CarregarNewsVersao()
        {
            // All flags start false so the view still reads defined values if the assembly is
            // missing or the try block throws.
            ViewBag.NewsExigeAtualizacao = false;
            ViewBag.NewsPerdeComponentes = false;
            ViewBag.NewsPerdeAgentes = false;
            ViewBag.NewsPerdeWhatsApp = false;
            ViewBag.NewsPerdeSnapshots = false;
            ViewBag.NewsPerdeChecklist = false;

            // Falls back from the context value to the session value, then to the literal
            // "usuario".
            ViewBag.NewsLogin = ContextManager.GetValue("login") ?? Session("login") ?? "usuario";

            try
            {
                string assemblyPath = Path.Combine(mpathr(), "VelleMex.dll");
                if (!System.IO.File.Exists(assemblyPath))
                {
                    // Second probe for a build run straight from the debug output folder.
                    assemblyPath = Path.Combine(mpathr(), "bin", "Debug", "net8.0", "VelleMex.dll");
                }
                // With no assembly found, the flags stay false and NewsVersaoData is never set.
                if (!System.IO.File.Exists(assemblyPath)) return;

                DateTime publicacao = new FileInfo(assemblyPath).LastWriteTime;
                DateTime corte = new DateTime(2026, 6, 12);
                DateTime limite = new DateTime(2026, 8, 12);

                ViewBag.NewsVersaoData = publicacao.ToString("dd/MM/yyyy");
                ViewBag.NewsPerdeComponentes = publicacao < corte;
                ViewBag.NewsPerdeAgentes = publicacao < corte;
                ViewBag.NewsPerdeWhatsApp = publicacao < limite;
                ViewBag.NewsPerdeSnapshots = publicacao < limite;
                ViewBag.NewsPerdeChecklist = publicacao < limite;
                ViewBag.NewsExigeAtualizacao = publicacao < limite;
            }
            catch { }
        }

        private void CarregarNewsWhatsApp()
        {
            ViewBag.WhatsAppProvedorConfigurado = false;
            // Keeps only digits, so "+1 (23) 45" becomes "12345"; a missing session value gives an
            // empty string.
            ViewBag.WhatsAppUsuario = Regex.Replace(Session("whatsapp") ?? "", @"\D", "");
            ViewBag.NumeroWhatsAppEmpresa = "";

            // Without the companies database the method returns with the provider marked
            // unconfigured.
            if (!System.IO.File.Exists(mpathr() + "/../VelleMexdb/Empresas.db"))
                return;

            try
            {
                // An explicit integration type in config.ini wins. Otherwise the first provider
                // key that has a value decides, checked in the order ZAPI, Meta, UazAPI.
                string tipoPadrao = snull(cread(mpathr() + "\\config.ini", "ddltipoIntegracaoWhatsApp", "", 0), "");
                if (string.IsNullOrWhiteSpace(tipoPadrao))
                {
                    if (!string.IsNullOrWhiteSpace(snull(cread(mpathr() + "\\config.ini", "zapiInstanceId", "", 0), "")))
                        tipoPadrao = "ZAPI";
                    else if (!string.IsNullOrWhiteSpace(snull(cread(mpathr() + "\\config.ini", "metaPhoneNumberId", "", 0), "")))
                        tipoPadrao = "Meta";
                    else if (!string.IsNullOrWhiteSpace(snull(cread(mpathr() + "\\config.ini", "uazapiUrl", "", 0), "")))
                        tipoPadrao = "UazAPI";
                }

                string empresa = ContextManager.GetValue("lempresa") ?? "";
                // Doubles single quotes so a company name with an apostrophe stays inside the SQL
                // literal.
                string empresaEscapada = empresa.Replace("'", "''");
                DataTable dtInt = ExecutaSQLDataTable(
                    "SELECT tipoIntegracaoWhatsApp, zapiNumeroWhatsApp, metaNumeroWhatsApp, uazapiNumeroWhatsApp FROM empresas WHERE empresa='" + empresaEscapada + "' LIMIT 1",
                    fconexaoemp(), "sqlite", "", "", 0, null, "", false);

                if (dtInt != null && dtInt.Rows.Count > 0)
                {
                    DataRow r = dtInt.Rows[0];
                    string tipoEmpresa = Convert.ToString(r["tipoIntegracaoWhatsApp"]) ?? "";
                    // A non-blank type on the company row overrides whatever config.ini gave.
                    if (!string.IsNullOrWhiteSpace(tipoEmpresa))
                        tipoPadrao = tipoEmpresa;

                    // "Meta" and "UazAPI" pick their own columns, compared case-insensitively. Any
                    // other value, including "ZAPI" or an empty type, reads the ZAPI column.
                    string colunaNumero = tipoPadrao.Equals("Meta", StringComparison.OrdinalIgnoreCase)
                        ? "metaNumeroWhatsApp"
                        : (tipoPadrao.Equals("UazAPI", StringComparison.OrdinalIgnoreCase) ? "uazapiNumeroWhatsApp" : "zapiNumeroWhatsApp");
                    ViewBag.NumeroWhatsAppEmpresa = Regex.Replace(Convert.ToString(r[colunaNumero]) ?? "", @"\D", "");
                }

                // Configured means either source produced a type. It does not require that a
                // number was found.
                ViewBag.WhatsAppProvedorConfigurado = !string.IsNullOrWhiteSpace(tipoPadrao);
            }
            catch
            {
                ViewBag.WhatsAppProvedorConfigurado = false;
            }
        }

        /// <summary>
        /// The table is keyed by (empresa, nome), and INSERT OR IGNORE leaves existing rows
        /// untouched, so running this again adds only new group names. When a name appears in
        /// several lists, whichever insert runs first sets its ordemg.
        /// </summary>
        private void EnsureGruposDb()
        {
            if (!System.IO.File.Exists(mpathr() + "/../VelleMexdb/Aplicativos.db"))
                return;

            try
            {
                string sqlCreate = @"CREATE TABLE IF NOT EXISTS grupos (
							empresa TEXT NOT NULL,
                           nome   TEXT NOT NULL,
                           ordemg INTEGER NOT NULL DEFAULT 0,
                           PRIMARY KEY (empresa, nome)
                       )";
                // Failures here are swallowed, and the seeding step below still runs.
                rodascalar(sqlCreate, fconexaogr(), "sqlite");
            }
            catch { }

            try
            {
                string empresaAtual = ContextManager.GetValue("lempresa") ?? string.Empty;
                DataTable dt = ExecutaSQLDataTable(
                    "Select lstgrupo, max(ordemg) from aplicativos where empresa='" + empresaAtual.Replace("'", "''") + "' and lstgrupo <> '' group by lstgrupo",
                    fconexaoap(), "sqlite", "", "", 0, null, "", false);
                if (dt != null)
                {
                    for (int i = 0; i <= dt.Rows.Count - 1; i++)
                    {
                        string lstgrupo = dt.Rows[i][0].ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(lstgrupo)) continue;
                        string ordemBase = dt.Rows[i][1].ToString() ?? "";
                        // ordemBase is spliced into the SQL unquoted, so an empty maximum must
                        // become "0" to keep the statement valid.
                        if (string.IsNullOrEmpty(ordemBase)) ordemBase = "0";

                        // A list "A, B" with maximum ordemg 3 yields rows A=3 and B=3; blank
                        // entries from stray commas are skipped after trimming.
                        var nomes = lstgrupo.Split(new char[] { ',' }, StringSplitOptions.None);
                        foreach (string nomeBruto in nomes)
                        {
                            string nome = nomeBruto.Trim();
                            if (string.IsNullOrEmpty(nome)) continue;
                            string sqlInsert = "INSERT OR IGNORE INTO grupos (empresa, nome, ordemg) VALUES ('"
                                + empresaAtual.Replace("'", "''") + "','"
                                + nome.Replace("'", "''") + "', " + ordemBase + ")";
                            rodascalar(sqlInsert, fconexaogr(), "sqlite");
                        }
                    }
                }
            }
            catch { }
        }
        public IActionResult RemoveUser()
        {
            // Passes 1 and the view context to ativos, then sends the user to the login page.
            ativos(1, ViewBag.ctx);
            return RedirectToAction("Login", "Account");
        }

        [HttpPost]
        public ActionResult Desconectar([FromBody] NomeDashboardInput rFavorito)
        {
            // Nome carries the id of the logged user to drop.
            string aRemover = rFavorito.Nome;

            foreach (BaseController.Userr cUser in BaseController.UsersLogged)
            {
                // Removing inside the foreach is followed at once by a return, so enumeration
                // never continues over the changed collection; only the first matching entry is
                // removed.
                if (cUser.id == aRemover)
                {
                    BaseController.UsersLogged.Remove(cUser);
                    return Json(new RespostaDesconectar<bool>(true));
                }
            }

            // Also answers true when no user matched, so the caller cannot tell a removal from a
            // miss.
            return Json(new RespostaDesconectar<bool>(true));
        }
    }

    /// <summary>
    /// Stands for the anonymous object { sucesso } that Desconectar answers with.
    /// </summary>
    public class RespostaDesconectar<T>
    {
        /// <summary>
        /// Only the constructor sets the value, since the property has no setter.
        /// </summary>
        public RespostaDesconectar(T sucesso) { this.sucesso = sucesso; }
        public T sucesso { get; }
    }
}

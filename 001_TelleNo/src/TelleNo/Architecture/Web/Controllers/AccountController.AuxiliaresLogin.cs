/*
 * Supports the login flow of the account controller. It detects from the query string whether the
 * caller is the mobile app, and builds the JSON failure reply the app expects. It searches each
 * company's external user register for a login and classifies the outcome. It also prepares the
 * alerts profile column, logging any failure instead of stopping the login.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc; // Para trabalhar com Controllers e ViewModel No lugar de ViewBag
using TelleNo.Architecture.Web.Controllers; // Implementa classe herança base
using GoogleApi;
using System.Xml.XPath;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Session;
using System.Security.Cryptography;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Security;
using System.DirectoryServices.Protocols;
using RestSharp.Extensions;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : BaseController
    {
        private bool EhLoginApp()
        {
            // Strings.Trim turns a missing parameter into an empty string, and the comparison
            // ignores case, so " TRUE " counts as app login.
            string valorApp = Strings.Trim(Request.Query["app"]);
            return string.Equals(valorApp, "true", StringComparison.OrdinalIgnoreCase);
        }

        private bool EhLoginAppOuToken()
        {
            string valorApp = Strings.Trim(Request.Query["app"]);
            string valorToken = Strings.Trim(Request.Query["token"]);

            // O app mobile pode enviar app=true&token=true.
            // O token precisa ser tratado como login de app para retornar JSON e nunca redirect.
            return string.Equals(valorApp, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(valorToken, "true", StringComparison.OrdinalIgnoreCase);
        }

        private ContentResult RetornoFalhaLoginMobile(string mensagem)
        {
            // The status and valid fields are the text "false", not booleans. For example,
            // mensagem "x" gives {"status":"false","valid":"false","msg":"x"}.
            string resposta = System.Text.Json.JsonSerializer.Serialize(
                new { status = "false", valid = "false", msg = mensagem }
            );

            return Content(resposta, "application/json; charset=utf-8");
        }

        /// <summary>
        /// Returns Encontrado at the first matching row. Otherwise it returns NaoConfigurado when
        /// no code had all three settings. It returns NaoEncontrado when every configured query ran
        /// without error, and Indisponivel when any configured query failed.
        /// </summary>
        private SituacaoUsuarioExterno ConsultarOrigemUsuarioExterno(string login, string senha)
        {
            bool encontrouConfiguracao = false;
            bool houveErro = false;

            // "Geral" is checked before the codes from reademps; empty entries, such as those left
            // by a trailing comma, are skipped below.
            string emps = "Geral," + reademps();
            string[] vetemps = Strings.Split(emps, ",");

            foreach (var empResult in vetemps)
            {
                string cod = Strings.Trim(empResult);

                if (string.IsNullOrEmpty(cod)) continue;

                try
                {
                    string sqlCad = obtem_externo("sql_externocad", cod);
                    string conexaoExterno = obtem_externo("conexao_externo", cod);
                    string tipoExterno = obtem_externo("tipo_externo", cod);

                    // A code missing any of the three settings is skipped and does not count as
                    // configured.
                    if (string.IsNullOrWhiteSpace(sqlCad) || string.IsNullOrWhiteSpace(conexaoExterno) || string.IsNullOrWhiteSpace(tipoExterno))
                    {
                        continue;
                    }

                    encontrouConfiguracao = true;

                    // Null login or password becomes empty, and single quotes are doubled before
                    // substitution, so O'Neil is inserted as O''Neil.
                    sqlCad = sqlCad.Replace("#login#", (login ?? "").Replace("'", "''")).Replace("#senha#", (senha ?? "").Replace("'", "''"));

                    StringBuilder sberr = new StringBuilder();

                    // Aqui só interessa saber se o login existe no cadastro externo.
                    DataTable tbExt = ExecutaSQLDataTable(
                        sqlCad,
                        conexaoExterno.Replace("path", mpathr()),
                        tipoExterno,
                        "",
                        "",
                        0,
                        sberr,
                        "",
                        false);

                    // A missing table or a result without a login column counts as an error, which
                    // yields Indisponivel unless a later code finds the user.
                    if (tbExt == null || !tbExt.Columns.Contains("login"))
                    {
                        houveErro = true;
                        continue;
                    }

                    foreach (DataRow r in tbExt.Rows)
                    {
                        // Both sides are trimmed and compared ignoring case, so " Ana " matches
                        // "ana".
                        if (string.Equals(Strings.Trim(snull(r["login"], "")), Strings.Trim(login), StringComparison.OrdinalIgnoreCase))
                        {
                            return SituacaoUsuarioExterno.Encontrado;
                        }
                    }
                }
                catch (Exception ex)
                {
                    houveErro = true;
                    // The failure is logged with the company code and the loop moves on, so one
                    // broken source does not block the others.
                    grava_log("erro ao identificar origem externa no login", ex.Message, cod, 1);
                }
            }

            // An exception thrown before a code's settings were confirmed leaves this flag false,
            // so that error still ends as NaoConfigurado.
            if (!encontrouConfiguracao)
            {
                return SituacaoUsuarioExterno.NaoConfigurado;
            }

            if (!houveErro)
            {
                return SituacaoUsuarioExterno.NaoEncontrado;
            }

            return SituacaoUsuarioExterno.Indisponivel;
        }

        /// <summary>
        /// Any exception from preparing the alerts column is logged with its full text and
        /// swallowed, so the login continues.
        /// </summary>
        private void GarantirEstruturaAlertasNoLogin()
        {
            try
            {
                GarantirColunaPerfisAlertas();
            }
            catch (Exception ex)
            {
                grava_log("erro ao inicializar Alertas no login", ex.ToString(), "", 1);
            }
        }

    }
}

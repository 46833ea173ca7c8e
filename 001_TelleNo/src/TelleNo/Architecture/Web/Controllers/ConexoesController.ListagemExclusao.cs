/*
 * Lists saved connections from the SQLite "conexoes" table, deletes one connection through a JSON
 * POST, and builds the integrations page from a per-company ini file. Listing gets the company as
 * a parameter, while deletion and the integrations page read it from ContextManager under
 * "lempresa". Each integration counts as configured only when every key it reads decrypts to a
 * non-blank value.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.DirectoryServices;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        public DataTable ListagemConexoes(string vempresa)
        {
            var listaexibicao = new DataTable();
            listaexibicao.Columns.Add("Nome");
            listaexibicao.Columns.Add("Tipo");
            listaexibicao.Columns.Add("Usuário");

            string vemp;
            vemp = "";
            // The placeholder "Selecione uma empresa" means no company was chosen, so every row
            // with a non-empty empresa matches. Otherwise single quotes are doubled inside the
            // literal, so O'Brien becomes O''Brien.
            if (vempresa != "Selecione uma empresa") vemp = " where empresa='" + vempresa?.Replace("'", "''") + "'"; else vemp = " where empresa<>''";
            string sql = "Select * from conexoes " + vemp + " order by nome";
            var criarelatorios = ExecutaSQLDataTable(sql, fconexaocon(), "sqlite");

            // If the query returns null, Count - 1 is null and the comparison is false. The loop
            // is then skipped, and an empty table with its three columns is returned.
            for (var i = 0; i <= criarelatorios?.Rows.Count - 1; i++)
            {
                var linha = listaexibicao.NewRow();
                // Only the name is trimmed; tipo and usuario are copied unchanged.
                linha[0] = (criarelatorios?.Rows[i]["nome"].ToString() ?? "").Trim();
                linha[1] = criarelatorios?.Rows[i]["tipo"].ToString() ?? "";
                linha[2] = criarelatorios?.Rows[i]["usuario"].ToString() ?? "";
                listaexibicao.Rows.Add(linha);
            }
            return listaexibicao;
        }

        [HttpPost]
        public ActionResult fexcluir([FromBody] NomeDashboardInput fexcluir)
        {
            try
            {
                string? Nome = fexcluir.Nome ?? string.Empty;
                string? usuario = fexcluir.usuario ?? string.Empty;

                string? empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

                // A name that is empty or only whitespace is rejected before any SQL is built.
                if (!string.IsNullOrEmpty(Strings.Trim(Nome)))
                {
                    // A row is removed only when name, company and user all match, so the same
                    // name stored under another user or company is left alone.
                    string sql = "Delete from conexoes where nome='" + Nome.Replace("'", "''") + "' and empresa='" + empresa.Replace("'", "''") + "' and usuario='" + usuario.Replace("'", "''") + "'";
                    string st = rodascalar(sql, fconexaocon(), "sqlite");
                    // Any non-empty string returned by rodascalar is treated as an error message
                    // and passed on to the client.
                    if (st != "")
                    {
                        return Json(new
                        {
                            success = false,
                            mensagem = "Erro ao excluir: " + st
                        });
                    }
                    else
                    {
                        return Json(new
                        {
                            success = true
                        });
                    }
                }
                else
                {
                    return Json(new
                    {
                        success = false,
                        mensagem = "Selecione uma conexão!"
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including the one raised when a null body is read at fexcluir.Nome,
                // come back as JSON with success false.
                return Json(new
                {
                    success = false,
                    mensagem = "Erro ao excluir: " + ex.Message
                });
            }
        }

        public IActionResult Integracoes()
        {
            var lEmpresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            // An empty company gives the path ending in "config_.ini".
            var configPath = this.mpath("") + "/TXTs/config_" + lEmpresa + ".ini";
            ViewBag.googleAutenticado = Services.GoogleTokenService.HasRefreshToken(lEmpresa);
            // Personal OneDrive counts as authenticated when the stored refresh token decrypts to
            // a non-empty string.
            ViewBag.oneDrivePessoalAutenticado = !String.IsNullOrEmpty(decifrar(cread(configPath, "odpessoal-refreshtoken", "", 0)));
            ViewBag.sharePointConfigurado = IntegracaoMicrosoftConfigurada(configPath, "sp");
            ViewBag.oneDriveConfigurado = IntegracaoMicrosoftConfigurada(configPath, "od");
            ViewBag.beltaroConfigurado = BeltaroConfigurado(configPath);
            PreencherStatusMarketing(configPath);
            ViewBag.ctx = ContextManager.Getctx() ?? string.Empty;
            return View();
        }

        /// <summary>
        /// Both portal and key must be non-blank after decryption.
        /// </summary>
        private bool BeltaroConfigurado(string configPath)
        {
            var portal = decifrar(cread(configPath, "beltaro-portal", "", 0));
            var chave = decifrar(cread(configPath, "beltaro-chave", "", 0));
            return !String.IsNullOrWhiteSpace(portal) && !String.IsNullOrWhiteSpace(chave);
        }

        /// <summary>
        /// prefixo selects the key group: "sp" reads sp-tenantid, sp-clientid and sp-clientsecret,
        /// and all three are required.
        /// </summary>
        private bool IntegracaoMicrosoftConfigurada(string configPath, string prefixo)
        {
            var tenantId = decifrar(cread(configPath, prefixo + "-tenantid", "", 0));
            var clientId = decifrar(cread(configPath, prefixo + "-clientid", "", 0));
            var clientSecret = decifrar(cread(configPath, prefixo + "-clientsecret", "", 0));
            return !String.IsNullOrWhiteSpace(tenantId) && !String.IsNullOrWhiteSpace(clientId) && !String.IsNullOrWhiteSpace(clientSecret);
        }
    }
}

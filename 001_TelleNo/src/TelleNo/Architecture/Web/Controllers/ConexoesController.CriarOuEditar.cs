/*
 * Renders the connection create/edit form (ConexaoFormulario) for the current company and user. It
 * first loads page styling from the shared config.ini and per-company integration flags (Google,
 * OneDrive, SharePoint, Beltaro, marketing) from the company's TXTs config file, then adds
 * optional columns to the SQLite conexoes table. Module, password and login are resolved from the
 * query string, then the form, then the session, and a missing login redirects to the logout
 * action. After a license check it fills the user and connection-type dropdowns and hands the
 * requested connection name to carrega before returning the view.
 */
using DevExpress.Xpo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using TelleNo.Architecture.Web.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        #region "Rotinas de criar / editar conexão"

        public IActionResult CriarOuEditar(string nome, string vtipoconexao)
        {
            EnsureMySqlOptionsSchema();
            string texto = string.Empty;
            string caminho = "~/SystemImages/favicon.ico";
            string login;
            string senha = "";
            // The company comes only from the session here; the null-coalesce means empresa is
            // never null below, so later string calls on it cannot throw a NullReferenceException.
            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            if (!string.IsNullOrEmpty(empresa))
            {
                // When a company is active, cached data under "dtdados" is cleared and the company
                // field is shown read-only with that name.
                ContextManager.SetValue("dtdados", null);
                ContextManager.SetValue("lempresa", empresa);
                ViewBag.txtNomeEmpresa = empresa;
                ViewBag.txtNomeEmpresaEnabled = false;
            }
            string ssss = cread(mpathr() + "//config.ini", "loadingtransp", "", 0).Trim();
            if (ssss != "")
            {
                // loadingtransp is a percentage, so "80" becomes 0.8; only a blank value is
                // filtered out, so a non-numeric value makes int.Parse throw.
                ViewBag.transp = int.Parse(ssss) / 100.0;
            }
            ssss = cread(mpathr() + "//config.ini", "biweb", "BI Web", 0).Trim();
            ViewBag.LabelmText = ssss;
            ssss = cread(mpathr() + "//config.ini", "tema", "", 0).Trim();
            if (ssss != "")
            {
                ViewBag.tema = ssss;
            }
            // Each flag is "1" or empty so the view can test for presence; the OneDrive personal
            // flag checks the decrypted refresh token, not the access token read further down.
            ViewBag.google_access_token = GoogleTokenService.HasRefreshToken(empresa) ? "1" : string.Empty;
            string caminhoConfigEmpresaIntegracoes = mpath("") + "/TXTs/config_" + empresa + ".ini";
            ViewBag.odpessoal_access_token = !string.IsNullOrEmpty(decifrar(cread(caminhoConfigEmpresaIntegracoes, "odpessoal-refreshtoken", "", 0), false, false, "")) ? "1" : string.Empty;
            ViewBag.sharepoint_configurado = IntegracaoMicrosoftConfigurada(caminhoConfigEmpresaIntegracoes, "sp");
            ViewBag.onedrive_configurado = IntegracaoMicrosoftConfigurada(caminhoConfigEmpresaIntegracoes, "od");
            ViewBag.integration_sp_siteId = decifrar(cread(caminhoConfigEmpresaIntegracoes, "sp-siteid", "", 0), false, false, "");
            ViewBag.integration_sp_driveId = decifrar(cread(caminhoConfigEmpresaIntegracoes, "sp-driveid", "", 0), false, false, "");
            ViewBag.integration_od_driveId = decifrar(cread(caminhoConfigEmpresaIntegracoes, "od-driveid", "", 0), false, false, "");
            ViewBag.beltaro_configurado = BeltaroConfigurado(caminhoConfigEmpresaIntegracoes);
            PreencherStatusMarketing(caminhoConfigEmpresaIntegracoes);
            // A null connection type is passed on as an empty string.
            ajustatela(vtipoconexao ?? string.Empty);
            ssss = cread(mpathr() + "//config.ini", "cardcolor", "", 0).Trim();
            if (ssss != "")
            {
                // ColorConverter accepts colour names or hex text; for "#FF8000" the view gets
                // r=255, g=128, bx=0, and a result that is not a Color leaves r, g and bx unset.
                System.Drawing.ColorConverter cc = new System.Drawing.ColorConverter();
                object? l = cc.ConvertFromString(ssss);
                if (l is System.Drawing.Color color)
                {
                    ViewBag.r = color.R;
                    ViewBag.g = color.G;
                    ViewBag.bx = color.B;
                }
            }
            ViewBag.ccVisible = false;

            // Adds optional columns to the conexoes table; the empty catch swallows any exception,
            // and once one call throws, the remaining ALTER statements in the block do not run.
            try
            {
                string sql = "ALTER TABLE conexoes ADD COLUMN pheader TEXT";
                var executou = rodascalar(sql, fconexaocon(), "sqlite");
                sql = "ALTER TABLE conexoes ADD COLUMN depara TEXT";
                executou = rodascalar(sql, fconexaocon(), "sqlite");
                sql = "ALTER TABLE conexoes ADD COLUMN bget TEXT";
                executou = rodascalar(sql, fconexaocon(), "sqlite");
                sql = "ALTER TABLE conexoes ADD COLUMN btoken TEXT";
                executou = rodascalar(sql, fconexaocon(), "sqlite");
                sql = "ALTER TABLE conexoes ADD COLUMN autenticacao TEXT";
                executou = rodascalar(sql, fconexaocon(), "sqlite");
            }
            catch
            {
            }

            // Query string values win; form fields and then the session only fill in what is still
            // blank.
            texto = Request.Query["modulo"].ToString();
            senha = Request.Query["senha"].ToString();
            login = Request.Query["login"].ToString();
            ViewBag.s = Request.Query["s"].ToString();
            if (Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
            {
                // For the module, a blank query value falls back to the form's "modulo", then to
                // the hidden "hmodulo", e.g. query empty, modulo empty and hmodulo "x" gives "x".
                if (texto == "")
                {
                    texto = Request.Form["modulo"].ToString();
                }
                if (texto.Trim() == "")
                {
                    texto = Request.Form["hmodulo"].ToString();
                }
                if (senha.Trim() == "")
                {
                    senha = Request.Form["senha"].ToString();
                }
                // The session password is consulted only when a form is posted and both query and
                // form lack a password.
                if (senha.Trim() == "")
                {
                    senha = ContextManager.GetValue("senha") ?? string.Empty;
                }
                if (login.Trim() == "")
                {
                    login = Request.Form["login"].ToString();
                }
            }
            // empresa is non-null by this point, so a blank value is re-read from the session and
            // any other value is written back to it.
            if (empresa == null || empresa.Trim() == "")
            {
                empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            }
            else
            {
                ContextManager.SetValue("lempresa", empresa);
            }

            if (texto == "")
            {
                texto = ContextManager.GetValue("modulo") ?? string.Empty;
            }
            if (login.Trim() == "")
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
            }
            // Without a login from any source the user is sent to the logout action.
            if (string.IsNullOrEmpty(login))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }
            // A license result of "-2" stops here and renders the form with an error message
            // instead of data.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View("~/Views/Conexoes/ConexaoFormulario.cshtml");
            }
            caminho = cread(mpathr() + "\\config.ini", "icon_abas", "~/SystemImages/favicon.ico", 0).Trim();
            ViewBag.mconfiguracoesVisible = true;
            ViewBag.mempresasVisible = true;
            // The user's logo path is stored with "./" and rewritten to "~/" so
            // ArquivoDoSiteExiste can resolve it; a missing file falls back to the default avatar
            // at the same 45x45 size.
            string logo = readu("logo", login).Replace("./", "~/");
            if (ArquivoDoSiteExiste(logo))
            {
                ViewBag.imgUsuarioImageUrl = logo;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            ViewBag.vempresa = empresa;
            ViewBag.google_access_token = GoogleTokenService.HasRefreshToken(empresa) ? "1" : string.Empty;
            string caminhoConfigEmpresa = mpath("") + "/TXTs/config_" + empresa + ".ini";
            // When an access token is stored, the "1" flag set near the top is replaced by the
            // decrypted token itself.
            string odPessoalToken = decifrar(cread(caminhoConfigEmpresa, "odpessoal-accesstoken", "", 0), false, false, "");
            if (!string.IsNullOrEmpty(odPessoalToken))
            {
                ViewBag.odpessoal_access_token = odPessoalToken;
            }

            string raizModulos = mpath("");
            string amigavelUsuario = decifrar(readu("amigavel", login), false, false, "");
            ViewBag.Lblusuariotooltip = amigavelUsuario;
            // Names longer than 15 characters are cut to 15 and given "..."; the tooltip was
            // already set with the full name.
            if (amigavelUsuario.Length > 15)
            {
                amigavelUsuario = amigavelUsuario.Substring(0, 15) + "...";
            }
            // The label is filled from the session login only when nothing has set it yet.
            if (string.IsNullOrEmpty((ViewBag.lblusuarioText?.ToString() ?? string.Empty).Trim()))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            // Starts from an empty list with a blank first entry so the dropdown can show no
            // selection.
            List<SelectListItem> usuarios = new SelectList("").ToList();
            usuarios.Insert(0, new SelectListItem { Value = "", Text = "" });
            // Single quotes in the company name are doubled before being placed in the SQL text,
            // e.g. A'B becomes A''B.
            DataTable dtUsuarios = ExecutaSQLDataTable("Select * from usuarios where empresa='" + empresa.Replace("'", "''") + "'", fconexaou(), "sqlite");
            if (dtUsuarios != null && dtUsuarios.Rows.Count > 0)
            {
                for (int i = 0; i <= dtUsuarios.Rows.Count - 1; i++)
                {
                    usuarios.Insert(usuarios.Count, new SelectListItem { Value = dtUsuarios.Rows[i]["usuario"].ToString(), Text = dtUsuarios.Rows[i]["usuario"].ToString() });
                }
            }
            // The "usuario" query value, when present, becomes the selected item.
            string usename = Request.Query.ContainsKey("usuario") ? Request.Query["usuario"].ToString() : string.Empty;
            ViewBag.usuario = new SelectList(usuarios, "Value", "Text", usename);

            // Display order comes from the Insert indexes: because xml is inserted at 14, csv and
            // txt move down one place, and each later Insert lands just ahead of txt, so the list
            // runs xml, csv, json, ODBC and so on, with txt last after Olist Tiny.
            List<SelectListItem> tipoConexoes = new SelectList("").ToList();
            tipoConexoes.Insert(0, new SelectListItem { Value = "", Text = "" });
            tipoConexoes.Insert(1, new SelectListItem { Value = "SQL", Text = "SQL" });
            tipoConexoes.Insert(2, new SelectListItem { Value = "MySQL", Text = "MySQL" });
            tipoConexoes.Insert(3, new SelectListItem { Value = "Access", Text = "Access" });
            tipoConexoes.Insert(4, new SelectListItem { Value = "Firebird", Text = "Firebird" });
            tipoConexoes.Insert(5, new SelectListItem { Value = "Oracle", Text = "Oracle" });
            tipoConexoes.Insert(6, new SelectListItem { Value = "Postgre", Text = "Postgre" });
            tipoConexoes.Insert(7, new SelectListItem { Value = "Sybase", Text = "Sybase" });
            tipoConexoes.Insert(8, new SelectListItem { Value = "DB2", Text = "DB2" });
            tipoConexoes.Insert(9, new SelectListItem { Value = "MongoDB", Text = "MongoDB" });
            tipoConexoes.Insert(10, new SelectListItem { Value = "SQLite", Text = "SQLite" });
            tipoConexoes.Insert(11, new SelectListItem { Value = "BigQuery", Text = "BigQuery" });
            tipoConexoes.Insert(12, new SelectListItem { Value = "Excel", Text = "Excel" });
            tipoConexoes.Insert(13, new SelectListItem { Value = "Excel - Google Drive Spreadsheet", Text = "Excel - Google Drive Spreadsheet" });
            tipoConexoes.Insert(14, new SelectListItem { Value = "csv", Text = "csv" });
            tipoConexoes.Insert(15, new SelectListItem { Value = "txt", Text = "txt" });
            tipoConexoes.Insert(14, new SelectListItem { Value = "xml", Text = "xml" });
            tipoConexoes.Insert(16, new SelectListItem { Value = "json", Text = "json" });
            tipoConexoes.Insert(17, new SelectListItem { Value = "ODBC", Text = "ODBC" });
            tipoConexoes.Insert(18, new SelectListItem { Value = "OLEDB", Text = "OLEDB" });
            tipoConexoes.Insert(19, new SelectListItem { Value = "MariaDB", Text = "MariaDB" });
            tipoConexoes.Insert(20, new SelectListItem { Value = "Excel - SharePoint", Text = "Excel - SharePoint" });
            tipoConexoes.Insert(21, new SelectListItem { Value = "Excel - OneDrive", Text = "Excel - OneDrive" });
            tipoConexoes.Insert(22, new SelectListItem { Value = "Excel - OneDrive Pessoal", Text = "Excel - OneDrive Pessoal" });
            tipoConexoes.Insert(23, new SelectListItem { Value = "Beltaro - Fendatra", Text = "Beltaro - Fendatra" });
            tipoConexoes.Insert(24, new SelectListItem { Value = "Bling", Text = "Bling" });
            tipoConexoes.Insert(25, new SelectListItem { Value = "Omie", Text = "Omie" });
            tipoConexoes.Insert(26, new SelectListItem { Value = "Conta Azul", Text = "Conta Azul" });
            tipoConexoes.Insert(27, new SelectListItem { Value = "Nuvemshop", Text = "Nuvemshop" });
            tipoConexoes.Insert(28, new SelectListItem { Value = "Olist Tiny", Text = "Olist Tiny" });
            ViewBag.tipoconexao = new SelectList(tipoConexoes, "Value", "Text");
            ViewBag.nomedis = "";
            ViewBag.usuarioedis = "";
            ViewBag.tipodis = "";

            {
                // The connection to edit is read from the query key "nome"; an empty name is
                // passed through as is to carrega along with the company and type.
                string nConexao = Request.Query.ContainsKey("nome") ? Request.Query["nome"].ToString() : string.Empty;
                carrega(nConexao, empresa, vtipoconexao);
                // Google client settings are read from a config file under a folder named after
                // the company, a different path from the integration file read at the top.
                ViewBag.googleClientId = decifrar(cread(mpath("") + "/" + empresa + "/TXTs/config_" + empresa + ".ini", "google - clientid", "", 0), false, false, "");
                ViewBag.googleClientSecret = decifrar(cread(mpath("") + "/" + empresa + "/TXTs/config_" + empresa + ".ini", "google - clientsecret", "", 0), false, false, "");
                ViewBag.googleUrlRedirect = decifrar(cread(mpath("") + "/" + empresa + "/TXTs/config_" + empresa + ".ini", "google - urlredirect", "", 0), false, false, "");
                return View("~/Views/Conexoes/ConexaoFormulario.cshtml");
            }
        }


        #endregion
    }
}

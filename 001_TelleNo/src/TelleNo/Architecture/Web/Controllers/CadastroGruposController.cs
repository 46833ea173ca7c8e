/*
 * Manages a per-company list of named groups with a display order, kept in a grupos table on the
 * fconexaogr connection and seeded from the comma-separated lstgrupo column of aplicativos. Every
 * action takes the company from the "lempresa" context value. The page action and the JSON list
 * action call EnsureGruposDb first, then read the groups sorted by ordemg and then nome.
 * btnAdicionar sanitizes the name and checks its length and duplicates before inserting,
 * btnSalvarOrdem updates ordemg for each submitted name, and btnExcluir refuses to delete a group
 * still named in an application's lstgrupo. Values are placed in the SQL text with single quotes
 * doubled.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Controlador para cadastro de grupos dos aplicativos de cada empresa.
    /// Os grupos ficam na tabela grupos, migrados da coluna lstgrupo dos aplicativos.
    /// </summary>
    public class CadastroGruposController : BaseController
    {
        /// <summary>
        /// Company key assigned from "lempresa" at the start of CadastroGrupos, btnAdicionar and
        /// btnSalvarOrdem; btnExcluir and ListarGrupos use a local variable instead.
        /// </summary>
        private string vempresa = "";

        // ==========================================
        // INICIALIZACAO DO BANCO
        // ==========================================
        private void EnsureGruposDb()
        {
            // The composite key (empresa, nome) lets each company reuse the same group names, and
            // it is what makes the INSERT OR IGNORE below skip groups that already exist. The
            // empty catch lets the migration step run even if this statement fails.
            try
            {
                string sql = @"CREATE TABLE IF NOT EXISTS grupos (
                           empresa TEXT NOT NULL,
                           nome   TEXT NOT NULL,
                           ordemg INTEGER NOT NULL DEFAULT 0,
                           PRIMARY KEY (empresa, nome)
                       )";
                rodascalar(sql, fconexaogr(), "sqlite");
            }
            catch
            {
            }

            // Runs on every call, not once. Repeating it adds only names missing from grupos,
            // because INSERT OR IGNORE keeps existing rows, so an ordemg changed by btnSalvarOrdem
            // is not overwritten.
            try
            {
                // Migra grupos existentes da coluna lstgrupo para a tabela grupos
                string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
                // Grouping is by the whole lstgrupo string, with max(ordemg) taken per distinct
                // string. A group that appears in several different lists gets the order of the
                // first list processed; later inserts of that name are ignored.
                System.Data.DataTable _dtGrps = ExecutaSQLDataTable(
                    "Select lstgrupo, max(ordemg) from aplicativos where empresa='" + empresa.Replace("'", "''") + "' and lstgrupo <> '' group by lstgrupo",
                    fconexaoap(), "sqlite", "", "", 0, null, "", false
                );
                if (_dtGrps != null)
                {
                    for (int _i = 0; _i <= _dtGrps.Rows.Count - 1; _i++)
                    {
                        string _grps = _dtGrps.Rows[_i][0].ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(_grps)) continue;
                        string _ordem = _dtGrps.Rows[_i][1].ToString() ?? "";
                        // A null max(ordemg) comes back as an empty string and becomes "0", so the
                        // INSERT always receives a numeric literal.
                        if (string.IsNullOrEmpty(_ordem)) _ordem = "0";
                        // lstgrupo pode conter múltiplos grupos separados por vírgula (ex: "Escritório,Financeiro")
                        string[] _lista = _grps.Split(',');
                        // Example: " Vendas,,Compras " with order 4 inserts "Vendas" and
                        // "Compras", both with ordemg 4; the empty middle piece is skipped after
                        // Trim.
                        for (int _j = 0; _j <= _lista.Length - 1; _j++)
                        {
                            string _gName = _lista[_j].Trim();
                            if (string.IsNullOrEmpty(_gName)) continue;
                            string _rs = rodascalar(
                                "INSERT OR IGNORE INTO grupos (empresa, nome, ordemg) VALUES ('" +
                                empresa.Replace("'", "''") + "','" + _gName.Replace("'", "''") + "', " + _ordem + ")",
                                fconexaogr(), "sqlite"
                            );
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // ==========================================
        // VALIDACAO DE NOME
        // ==========================================
        private string SanitizarNome(string nome)
        {
            // Null or whitespace-only input returns "", which btnAdicionar rejects.
            if (string.IsNullOrWhiteSpace(nome)) return "";
            // Collapses each run of whitespace into one space. Example: "  Vendas   &  Compras! "
            // becomes "Vendas & Compras!".
            string n = Regex.Replace(nome.Trim(), @"\s+", " ");
            // Keeps only letters, digits, space, underscore and hyphen. Continuing the example,
            // the result is "Vendas  Compras" with two spaces, because removing characters happens
            // after the collapse and the final Trim only touches the ends.
            n = Regex.Replace(n, @"[^\p{L}\p{N} _-]", "");
            return n.Trim();
        }

        // ==========================================
        // VIEWS
        // ==========================================
        public Microsoft.AspNetCore.Mvc.IActionResult CadastroGrupos()
        {
            // The query-string login takes priority; the context login is used when it is blank.
            string slogin = Request.Query["login"].ToString();
            vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            if (string.IsNullOrEmpty(slogin.Trim()))
                slogin = ContextManager.GetValue("login") ?? string.Empty;

            // A "-2" from validacao renders the view with only the message, before any ViewBag
            // data or groups are loaded.
            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                return View();
            }

            // --- TEMA ---
            string temacab = Microsoft.VisualBasic.Strings.Trim(
                cread(System.IO.Directory.GetCurrentDirectory() + "/config.ini", "tema", "", 0)
            );
            // The theme is set only when config.ini gives a non-empty value; the provider label
            // falls back to "BI Web".
            if (!string.IsNullOrEmpty(temacab))
                ViewBag.temaValue = temacab;

            string Provider = Microsoft.VisualBasic.Strings.Trim(
                cread(System.IO.Directory.GetCurrentDirectory() + "/config.ini", "biweb", "BI Web", 0)
            );
            ViewBag.LabelmText = Provider;

            // --- LOGO USUARIO ---
            string usuarioLogo = readu("logo", slogin).Replace("./", "~/");
            // Any "./" in the stored logo path is rewritten to "~/" before the existence check. A
            // missing file falls back to the default image at the same 45x45 size.
            if (ArquivoDoSiteExiste(usuarioLogo))
            {
                ViewBag.imgUsuarioImageUrl = usuarioLogo;
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }
            else
            {
                ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                ViewBag.imgUsuarioWidth = 45;
                ViewBag.imgUsuarioHeight = 45;
            }

            // --- LOGIN ---
            string usuario = readu("amigavel", slogin);
            ViewBag.lblusuarioToolTip = usuario;
            // Names longer than 15 characters are cut to the first 15 plus "...", so a
            // 20-character name shows as 18 characters. The tooltip keeps the full name.
            if (Microsoft.VisualBasic.Strings.Len(usuario) > 15)
            {
                usuario = Microsoft.VisualBasic.Strings.Mid(usuario, 1, 15) + "...";
            }
            ViewBag.lblusuarioText = usuario;

            // If the friendly name is blank, the raw login from context is shown instead.
            if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ViewBag.lblusuarioText)))
            {
                ViewBag.lblusuarioText = ContextManager.GetValue("login");
            }

            // --- CABA SRC ---
            ViewBag.cabaSrc = "/Usuarios/UsuarioAba";

            // Carrega dados dos grupos
            EnsureGruposDb();
            List<GrupoItem> grupos = new List<GrupoItem>();
            // Uses the same query and mapping as ListarGrupos, so the page and the JSON list agree
            // on order.
            System.Data.DataTable dt = ExecutaSQLDataTable(
                "SELECT nome, ordemg FROM grupos WHERE empresa='" + vempresa.Replace("'", "''") + "' ORDER BY ordemg, nome",
                fconexaogr(), "sqlite", "", "", 0, null, "", false
            );
            if (dt != null)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    int ord;
                    // A null or non-numeric ordemg maps to 0.
                    grupos.Add(new GrupoItem
                    {
                        Nome = snull(row["nome"], ""),
                        Ordemg = int.TryParse(snull(row["ordemg"], ""), out ord) ? ord : 0
                    });
                }
            }
            ViewBag.Grupos = grupos;

            return View();
        }

        // ==========================================
        // btnAdicionar — POST via JSON
        // ==========================================
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult btnAdicionar([Microsoft.AspNetCore.Mvc.FromBody] GrupoInput input)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.nome))
                return Json(new { success = false, message = "Nome não informado." });

            vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            // The sanitized name is what gets checked, stored and returned, so the nome in the
            // response can differ from what the client sent.
            string nomeLimpo = SanitizarNome(input.nome);
            if (string.IsNullOrEmpty(nomeLimpo))
                return Json(new { success = false, message = "Nome inválido após sanitização." });
            // The 120-character limit is applied after sanitization.
            if (nomeLimpo.Length > 120)
                return Json(new { success = false, message = "O nome do grupo deve ter no máximo 120 caracteres." });

            EnsureGruposDb();

            string empresaEsc = vempresa.Replace("'", "''");
            string nomeEsc = nomeLimpo.Replace("'", "''");

            // Verifica duplicidade
            System.Data.DataTable exists = ExecutaSQLDataTable(
                $"SELECT nome FROM grupos WHERE empresa='{empresaEsc}' AND nome='{nomeEsc}'",
                fconexaogr(), "sqlite", "", "", 0, null, "", false
            );
            // Any existing row for the same company and name stops the insert with a message
            // instead of a key-constraint error.
            if (exists != null && exists.Rows.Count > 0)
                return Json(new { success = false, message = "Grupo '" + nomeLimpo + "' já existe." });

            // A missing ordemg is stored as 0.
            int ordem = input.ordemg ?? 0;
            string sqlInsert = $"INSERT INTO grupos (empresa, nome, ordemg) VALUES ('{empresaEsc}', '{nomeEsc}', {ordem})";
            string err = rodascalar(sqlInsert, fconexaogr(), "sqlite");
            // A non-empty return from rodascalar is passed back to the client as the error
            // message.
            if (!string.IsNullOrEmpty(err))
                return Json(new { success = false, message = err });

            return Json(new { success = true, nome = nomeLimpo });
        }

        // ==========================================
        // btnSalvarOrdem — salva ordem de todos os grupos
        // ==========================================
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult btnSalvarOrdem([Microsoft.AspNetCore.Mvc.FromBody] List<GrupoInput> grupos)
        {
            // An empty or missing list is rejected before the company is read.
            if (grupos == null || grupos.Count == 0)
                return Json(new { success = false, message = "Nenhum grupo informado." });

            vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            foreach (var g in grupos)
            {
                // Entries with blank names are skipped. Names are matched as sent, without
                // SanitizarNome, so a name with no matching row changes nothing.
                if (string.IsNullOrWhiteSpace(g.nome)) continue;
                int ordem = g.ordemg ?? 0;
                string nomeEsc = g.nome.Replace("'", "''");
                string sql = $"UPDATE grupos SET ordemg={ordem} WHERE empresa='{vempresa.Replace("'", "''")}' AND nome='{nomeEsc}'";
                string err = rodascalar(sql, fconexaogr(), "sqlite");
                // Returns at the first error; updates already run for earlier entries are not
                // undone here.
                if (!string.IsNullOrEmpty(err))
                    return Json(new { success = false, message = err });
            }

            return Json(new { success = true });
        }

        // ==========================================
        // btnExcluir
        // ==========================================
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public Microsoft.AspNetCore.Mvc.IActionResult btnExcluir([Microsoft.AspNetCore.Mvc.FromBody] GrupoInput input)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.nome))
                return Json(new { success = false, message = "Nome não informado." });

            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            // The name is used as sent, without SanitizarNome, both for the usage check and for
            // the delete.
            string nomeEsc = input.nome.Replace("'", "''");

            // Verifica se algum aplicativo usa esse grupo
            System.Data.DataTable uso = ExecutaSQLDataTable(
                "SELECT modulo FROM aplicativos WHERE empresa='" + empresa.Replace("'", "''") + "' AND (',' || lstgrupo || ',' LIKE '%,"
                + nomeEsc + ",%'    OR lstgrupo = '" + nomeEsc + "') LIMIT 1",
                fconexaoap(), "sqlite", "", "", 0, null, "", false
            );
            // Wrapping lstgrupo in commas matches whole list entries. For example, "A,Financeiro"
            // becomes ",A,Financeiro," and matches ",Financeiro,", but not a group named "Finan".
            // LIMIT 1 means only the first application found is named in the message.
            if (uso != null && uso.Rows.Count > 0)
            {
                string modUsando = uso.Rows[0]["modulo"].ToString() ?? "";
                return Json(new { success = false, message = "Grupo em uso pelo aplicativo '" + modUsando + "'. Remova o vínculo antes de excluir." });
            }

            string result = rodascalar(
                "DELETE FROM grupos WHERE empresa='" + empresa.Replace("'", "''") + "' AND nome='" + nomeEsc + "'",
                fconexaogr(), "sqlite"
            );

            // The delete does not report how many rows it removed, so deleting a name that does
            // not exist still returns success unless rodascalar gives an error.
            if (!string.IsNullOrEmpty(result))
                return Json(new { success = false, message = result });

            return Json(new { success = true });
        }

        // ==========================================
        // ListarGrupos — retorna todos os grupos
        // ==========================================
        [Microsoft.AspNetCore.Mvc.HttpGet]
        public Microsoft.AspNetCore.Mvc.IActionResult ListarGrupos()
        {
            // Creates and migrates the table first, so the list also works when the page action
            // has not run for this company.
            EnsureGruposDb();

            string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            List<GrupoItem> grupos = new List<GrupoItem>();
            System.Data.DataTable dt = ExecutaSQLDataTable(
                "SELECT nome, ordemg FROM grupos WHERE empresa='" + empresa.Replace("'", "''") + "' ORDER BY ordemg, nome",
                fconexaogr(), "sqlite", "", "", 0, null, "", false
            );
            if (dt != null)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    int ord;
                    grupos.Add(new GrupoItem
                    {
                        Nome = snull(row["nome"], ""),
                        Ordemg = int.TryParse(snull(row["ordemg"], ""), out ord) ? ord : 0
                    });
                }
            }

            // Returns the GrupoItem list as JSON, sorted by ordemg and then nome.
            return Json(grupos);
        }
    }
}

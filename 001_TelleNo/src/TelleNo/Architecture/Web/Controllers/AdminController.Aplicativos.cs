/*
 * Handles application actions for the admin area: removing a favorite, choosing the page URL that
 * opens an application by its type, deleting an application with a backup, and counting
 * connections and agents for the view. The removal endpoints take one name string,
 * "module|||company", and split it with the 1-based VB InStr and Mid. Deletion runs in a fixed
 * order: validate, back up, delete the aplicativos rows, delete the favorites rows, then remove
 * folders. A database error returns early and leaves the folders in place.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Linq;


namespace TelleNo.Architecture.Web.Controllers
	{
	public partial class AdminController : BaseController
		{
		[HttpPost()]
		public ActionResult RemoverFavorito([FromBodyAttribute()] NomeDashboardInput rFavorito)
			{
			string xempresa = string.Empty;
			// InStr returns 0 when "|||" is absent, so the company stays empty. For
			// "Vendas|||Acme", p is 7, Mid from 10 gives "Acme", and Mid(1, 6) gives "Vendas".
			var p = Strings.InStr(rFavorito.Nome, "|||");
			if (p > 0)
			{
				xempresa = Strings.Mid(rFavorito.Nome, p + 3);
				rFavorito.Nome = Strings.Mid(rFavorito.Nome, 1, p-1);
			}

			// Single quotes are doubled so the values fit inside SQL string literals.
			string str = "delete from tfavoritos where empresa = '" + (xempresa ?? "").Replace("'", "''") + "' and projeto ='" + (rFavorito.Nome ?? "").Replace("'", "''") + "'";

			var erro = rodascalar(str, fconexaof(), "sqlite");

			// A non-empty string from rodascalar is treated as the error message.
			if (erro != "")
				{
				return Json(new
					{
					sucesso = false,
					mensagem = "Erro ao deletar aplicativo: " + erro,
					}
				);
				}

			return Json(new
				{
				sucesso = true,
				}
			);
			}


		/// <summary>
		/// Path.GetFileName keeps only the last path segment of each name, so "x/y" is read as "y".
		/// A blank result means no match. Any stops at the first matching XML file, and a file that
		/// can't be read counts as no match.
		/// </summary>
		private bool DashboardEhCentralContabil(string empresa, string modulo)
			{
				var empresaPath = System.IO.Path.GetFileName((empresa ?? string.Empty).Trim());
				var moduloPath = System.IO.Path.GetFileName((modulo ?? string.Empty).Trim());
				if (string.IsNullOrWhiteSpace(empresaPath) || string.IsNullOrWhiteSpace(moduloPath))
					return false;

				var pasta = System.IO.Path.Combine(mpathr(), empresaPath, "intranet", moduloPath, "DashboardWeb");
				if (!System.IO.Directory.Exists(pasta))
					return false;

				return System.IO.Directory.EnumerateFiles(pasta, "*.xml", System.IO.SearchOption.TopDirectoryOnly)
					.Any(arquivo =>
					{
						try
                        {
							var conteudo = System.IO.File.ReadAllText(arquivo);
							return conteudo.Contains("CustomItemType=\"PdfAiViewer\"", StringComparison.OrdinalIgnoreCase);
						}
						catch
                        {
							return false;
						}
					});
		}


		[HttpPost()]
		public ActionResult abrir([FromBodyAttribute()] AbrirInput abrir)
			{
				string url = string.Empty;
				string msg = string.Empty;

				// Three cases select the accounting-indicators page: the two types named directly,
				// or a "Dashboard Web" whose folder holds an XML file with the PdfAiViewer item
				// type.
				var abrirCentralContabil = abrir.tipo == "IndicadoresEmpresariais" ||
					abrir.tipo == "CentralContabil" ||
					(abrir.tipo == "Dashboard Web" && DashboardEhCentralContabil(abrir.empresa, abrir.modulo));

				// Rewrites the stored module type to IndicadoresEmpresariais. This is skipped when
				// it already has that type, and the returned error is ignored.
				if (abrirCentralContabil && abrir.tipo != "IndicadoresEmpresariais")
				{
					var empresaEscapada = (abrir.empresa ?? string.Empty).Replace("'", "''");
					var moduloEscapado = (abrir.modulo ?? string.Empty).Replace("'", "''");
					rodascalar($"UPDATE aplicativos SET tipomodulo='IndicadoresEmpresariais' WHERE empresa='{empresaEscapada}' AND modulo='{moduloEscapado}'", fconexaoap(), "sqlite");
				}

				if (abrir.tipo == "BI")
				{
					// Garantir que a coluna usarversaoantiga existe na tabela aplicativos
					rodascalar("ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT", fconexaoap(), "sqlite");
					
					// Reads the stored flag for this module and company. True selects the older
					// /Default page, otherwise /DefaultBIV8 is used.
					bool usarVersaoAntiga = sbool(readap("usarversaoantiga", abrir.modulo, abrir.empresa));
					url = usarVersaoAntiga ? "/Default?ctx=" + ContextManager.GetCurrentCtx() : "/DefaultBIV8?ctx=" + ContextManager.GetCurrentCtx();
				}
				if (abrir.tipo == "Relatorio")
					{
					url = "/Report?ctx=" + ContextManager.GetCurrentCtx();
					}

				if (abrir.tipo == "Dashboard Web" && !abrirCentralContabil)
				{
					ContextManager.SetValue("dashboardid", "");

					// The novabi flag is read only in client mode. Any other mode always gets
					// DefaultWeb.
					bool usarNovaBI = string.Equals(abrir.modo, "cliente", StringComparison.OrdinalIgnoreCase)
						? sbool(readap("novabi", abrir.modulo, abrir.empresa))
						: false;
					string viewDestino = usarNovaBI ? "DefaultWebV8" : "DefaultWeb";

					if (string.Equals(abrir.modo, "cliente", StringComparison.OrdinalIgnoreCase))
						url = "/" + viewDestino + "?modo=cliente&ctx=" + ContextManager.GetCurrentCtx();
					else
						url = "/" + viewDestino + "?ctx=" + ContextManager.GetCurrentCtx();
				}

				if (abrir.tipo == "Edição de Tabela")
					{
					url = "/Edicao?ctx=" + ContextManager.GetCurrentCtx();
					}

				if (abrir.tipo == "IA")
					{
					url = "/MyBI_AI?ctx=" + ContextManager.GetCurrentCtx();
					}

				if (abrir.tipo == "MyCheckList")
					{
					url = "/MyCheckList?modulo=" + Uri.EscapeDataString(abrir.modulo ?? "") + "&ctx=" + ContextManager.GetCurrentCtx();
					}

				// Only this type is compared case-insensitively; the others need an exact match.
				if (string.Equals(abrir.tipo, "AuditorFinanceiro", StringComparison.OrdinalIgnoreCase))
					{
					string modoParam = string.Equals(abrir.modo, "cliente", StringComparison.OrdinalIgnoreCase) ? "&modo=cliente" : "";
					url = "/AuditorFinanceiro?modulo=" + Uri.EscapeDataString(abrir.modulo ?? "") + modoParam + "&ctx=" + ContextManager.GetCurrentCtx();
					}

				// This runs after the other branches, so for "CentralContabil" it supplies the
				// only URL. An unrecognised type still returns success with an empty URL.
				if (abrirCentralContabil)
					{
					ContextManager.SetValue("dashboardid", "");
					url = "/Indicadores?modo=cliente&ctx=" + ContextManager.GetCurrentCtx();
					}


				// The module goes into the context whatever the type, including when the URL is
				// empty.
				ContextManager.SetValue("modulo", abrir.modulo);

				return Json(new
					{
					mensagem = msg,
					sucesso = true,
					url = url

					});
				}

		[HttpPost()]
		public ActionResult ExcluirAplicativo([FromBodyAttribute()] NomeDashboardInput excluirAplicativo)
			{
			string xempresa = string.Empty;
			var p = Strings.InStr(excluirAplicativo.Nome, "|||");
			if (p > 0)
			{
				xempresa = Strings.Mid(excluirAplicativo.Nome, p + 3);
				excluirAplicativo.Nome = Strings.Mid(excluirAplicativo.Nome, 1, p-1);
			}

			string xmodulo = excluirAplicativo.Nome ?? "";
			// A blank module name skips everything and still reports success.
			if (!string.IsNullOrEmpty(Strings.Trim(xmodulo)))
				{
				// An empty company passes this check, and the request then works under mpath("").
				if (!NomeDePastaSimples(xempresa) || !NomeDePastaSimples(xmodulo))
					{
					return Json(new
						{
						sucesso = false,
						mensagem = "Erro ao deletar aplicativo: nome de aplicativo ou empresa inválido.",
						}
					);
					}

				// The timestamp has one-second resolution, for example
				// BackupGeral/Acme/Vendas/05_03_2024_14_30_07. Two deletions within the same
				// second share a folder.
				string fbackup = mpathr() + "/BackupGeral/" + xempresa + "/" + xmodulo + "/" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");

				if (!Directory.Exists(fbackup))
					{
					Directory.CreateDirectory(fbackup);
					}

				string origem = mpath(xempresa) + "/intranet/" + xmodulo;
				string destino = fbackup;
				// The copy runs before any row or folder is removed, so the module's files are
				// saved even if a later step fails.
				CopyDirectory(origem, destino, 0);

				string str = "delete from aplicativos where modulo='" + xmodulo.Replace("'", "''") + "' and empresa='" + (xempresa ?? "").Replace("'", "''") + "'";

				// If this delete fails, the favorites and the folders stay untouched.
				var erro = rodascalar(str, fconexaoap(), "sqlite");

				if (erro != "")
					{
					return Json(new
						{
						sucesso = false,
						mensagem = "Erro ao deletar aplicativo: " + erro,
						}
					);
					}

				// excluirAplicativo.Nome already holds only the module part here, so this matches
				// the same value as xmodulo.
				str = "delete from tfavoritos where empresa = '" + (xempresa ?? "").Replace("'", "''") + "' and projeto ='" + (excluirAplicativo.Nome ?? "").Replace("'", "''") + "'";

				erro = rodascalar(str, fconexaof(), "sqlite");

				if (erro != "")
					{
					return Json(new
						{
						sucesso = false,
						mensagem = "Erro ao deletar aplicativo: " + erro,
						}
					);
					}

				// The intranet folder is the one backed up above: under the request's company, or
				// the session's when the name has none. The folders below are found by module, without
				// the request's company.
				if (Directory.Exists(mpath(xempresa) + "/intranet/" + xmodulo))
					{
					Directory.Delete(mpath(xempresa) + "/intranet/" + xmodulo, true);
					}


				// datasources and txts are resolved from mpathr() and the module name alone.
				if (Directory.Exists(mpathr() + "/datasources/" + xmodulo))
					{
					Directory.Delete(mpathr() + "/datasources/" + xmodulo, true);
					}

				if (Directory.Exists(mpathr() + "/txts/" + xmodulo))
					{
					Directory.Delete(mpathr() + "/txts/" + xmodulo, true);
					}

				if (Directory.Exists(mpath("") + "/cockpit/wincockpit/" + xmodulo))
					{
					Directory.Delete(mpath("") + "/cockpit/wincockpit/" + xmodulo, true);
					}

				// When xempresa is empty, this folder is the one already deleted above, so the
				// file check simply finds nothing.
				if (System.IO.File.Exists(mpath("") + "/intranet/" + xmodulo + "/query.memo"))
					{
					System.IO.File.Delete(mpath("") + "/intranet/" + xmodulo + "/query.memo");
					}

				}

			return Json(new
				{
				sucesso = true,
				}
			);

			}

        /// <summary>
        /// An empty name is accepted, because the company part is optional. Names containing
        /// invalid file-name characters, '/', '\\' or ':' are rejected. Names that are only dots
        /// and spaces, such as "..", trim to "" and are also rejected.
        /// </summary>
        private static bool NomeDePastaSimples(string nome)
        {
            if (string.IsNullOrEmpty(nome))
                return true;
            if (nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || nome.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
                return false;
            return nome.Trim().Trim('.').Trim().Length > 0;
        }

        /// <summary>
        /// Both counts start at "0", so a failed query or an empty result leaves zero on the page.
        /// Each query has its own empty catch, so one failure doesn't block the other.
        /// </summary>
        private void CarregarEstatisticasConexoesAgentes()
        {
            ViewBag.lblQtdConexoesText = "0";
            ViewBag.lblQtdAgentesText = "0";

            // empresa ativa no contexto (igual ao restante das queries que filtram por empresa)
            string empresaAtiva = ContextManager.GetValue("lempresa") ?? string.Empty;
            // The placeholder text "Selecione uma empresa" counts as no company, and the totals
            // are then taken across all companies.
            bool filtrarPorEmpresa = !string.IsNullOrWhiteSpace(empresaAtiva)
                                     && !empresaAtiva.Equals("Selecione uma empresa", StringComparison.OrdinalIgnoreCase);
            string empresaEscapada = empresaAtiva.Replace("'", "''");

            try
            {
                string sqlConexoes = "SELECT COUNT(*) FROM conexoes";
                if (filtrarPorEmpresa)
                    sqlConexoes += " WHERE empresa='" + empresaEscapada + "'";

                var dtConexoes = ExecutaSQLDataTable(sqlConexoes, fconexaocon(), "sqlite", "", "", 0, null, "", false);
                if (dtConexoes != null && dtConexoes.Rows.Count > 0)
                {
                    // COUNT(*) returns one row with one cell, which is read as text and trimmed.
                    ViewBag.lblQtdConexoesText = Strings.Trim(dtConexoes.Rows[0][0]?.ToString() ?? "0");
                }
            }
            catch
            {
            }

            try
            {
                // Agents are the rows of the Alertas table whose component id is AGENTE_QUERY.
                string sqlAgentes = "SELECT COUNT(*) FROM Alertas WHERE ComponenteId='AGENTE_QUERY'";
                if (filtrarPorEmpresa)
                    sqlAgentes += " AND Empresa='" + empresaEscapada + "'";

                var dtAgentes = ExecutaSQLDataTable(sqlAgentes, fconexaoalertas(), "sqlite", "", "", 0, null, "", false);
                if (dtAgentes != null && dtAgentes.Rows.Count > 0)
                {
                    ViewBag.lblQtdAgentesText = Strings.Trim(dtAgentes.Rows[0][0]?.ToString() ?? "0");
                }
            }
            catch
            {
            }
        }
		}
	}

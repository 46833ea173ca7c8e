/*
 * Holds user-administration helpers and one dashboard-permission action for a controller whose
 * other members live in other parts of the partial class. UsuarioAba reads the session company and
 * user, lists that company's modules from the aplicativos table, and, for a chosen module, marks
 * each of its dashboards as permitted from either a per-user ini setting or the perfil table.
 * Results go to the view through ViewBag. ObterUsuarioExterno looks a login up in a per-company
 * external source configured through obtem_externo. criacampos adds missing columns to several
 * SQLite tables and calls ajustecampos to rebuild the autorizados table when its empresa column
 * add returns an empty result.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web;


namespace TelleNo.Architecture.Web.Controllers
{
	public partial class UsuariosController : BaseController
	{
		/// <summary>
		/// Doubles each single quote so the value can sit inside a single-quoted SQL literal, and
		/// turns null into an empty string; for example O'Neil becomes O''Neil.
		/// </summary>
		private static string EscapaSql( string valor )
		{
			return (valor ?? string.Empty).Replace("'", "''");
		}

		/// <summary>
		/// Reports whether a path resolves to somewhere under a base folder, with relative segments
		/// such as ".." resolved first.
		/// </summary>
		private static bool DentroDaPasta( string pastaBase, string caminho )
		{
			// The trailing separator keeps a sibling such as "/data/intranet2" from passing as
			// inside "/data/intranet", since the prefix compared is "/data/intranet/".
			string baseCompleta = Path.GetFullPath(pastaBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string completo = Path.GetFullPath(caminho);
			// Ordinal comparison is case-sensitive, so a path that differs from the base only in
			// letter case is reported as outside.
			return completo.StartsWith(baseCompleta, StringComparison.Ordinal);
		}

		/// <summary>
		/// Returns the first row of the company's external user query whose login matches the given
		/// user, or null when the inputs, the configuration or the result are not usable.
		/// </summary>
		private DataRow ObterUsuarioExterno( string usuario, string empresa )
		{
			// The literal "Selecione uma empresa" is treated like a blank company.
			if( string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(empresa) || empresa == "Selecione uma empresa" )
			{
				return null;
			}

			// The query, connection string and connection type all come from per-company settings,
			// and any blank one ends the lookup with null.
			string sqlexterno = obtem_externo("sql_externocad", empresa);
			string conexao_externo = obtem_externo("conexao_externo", empresa);
			string tipo_externo = obtem_externo("tipo_externo", empresa);

			if( string.IsNullOrWhiteSpace(sqlexterno) || string.IsNullOrWhiteSpace(conexao_externo) || string.IsNullOrWhiteSpace(tipo_externo) )
			{
				return null;
			}

			// The #login# and #senha# placeholders are filled from the session, not from the
			// method's arguments, with quotes doubled by EscapaSql.
			sqlexterno = sqlexterno.Replace("#login#", EscapaSql(ContextManager.GetValue("login"))).Replace("#senha#", EscapaSql(ContextManager.GetValue("senha")));

			// Any "path" text in the configured connection string is replaced by the mpathr() base
			// folder before the query runs.
			DataTable externodatatable = ExecutaSQLDataTable( sqlexterno, conexao_externo.Replace("path", mpathr()), tipo_externo, "", "", 0, null, "", false);

			// Without a login column no row can be matched, so null is returned.
			if( externodatatable == null || !externodatatable.Columns.Contains("login") )
			{
				return null;
			}

			foreach( DataRow row in externodatatable.Rows )
			{
				// Logins are compared trimmed and case-insensitively, so " Ana " matches "ana".
				if( string.Equals(Strings.Trim(snull(row["login"], "")), Strings.Trim(usuario), StringComparison.OrdinalIgnoreCase) )
				{
					if( externodatatable.Columns.Contains("empresa" ) )
					{
						string empresaLinha = Strings.Trim(snull(row["empresa"], ""));
						
						// A row with a blank empresa matches any company; a row naming another
						// company is skipped, and the loop goes on to later rows with the same
						// login.
						if( !string.IsNullOrEmpty(empresaLinha) && !string.Equals(empresaLinha, Strings.Trim(empresa), StringComparison.OrdinalIgnoreCase) )
						{
							continue;
						}
					}

					return row;
				}
			}

			return null;
		}

		/// <summary>
		/// Clears all four profile flags, then sets exactly one of them from the profile text.
		/// </summary>
		private void AplicarPerfilUsuario( string perfil )
		{
			ViewBag.perfilcriador = false;
			ViewBag.perfilusuarioChecked = false;
			ViewBag.perfilSimChecked = false;
			ViewBag.perfilNaoChecked = false;

			// The text is trimmed and lowercased first, so " Criador " selects perfilcriador and
			// "TRUE" selects perfilSimChecked.
			switch( Strings.Trim(perfil).ToLowerInvariant() )
			{
				case "sim":
				case "true":
				case "administrador":
					ViewBag.perfilSimChecked = true;
					break;

				case "criador":
					ViewBag.perfilcriador = true;
					break;

				case "usuario":
				case "gerenciar usuario":
				case "gerencia usuarios":
					ViewBag.perfilusuarioChecked = true;
					break;

				// Any unlisted value, including an empty one, marks the "not" option.
				default:
					ViewBag.perfilNaoChecked = true;
					break;
			}
		}

		/// <summary>
		/// With an empty perfil, dashboard permission comes from config_dashboard.ini for the
		/// session user; with any other perfil it comes from the perfil table for the company and
		/// module.
		/// </summary>
		public IActionResult UsuarioAba( string modulo, string perfil = "")
		{
			var atualizacoes = new List<SelectListItem>();
			List<SelectListItem> abas = new List<SelectListItem>();
			string usuario = ContextManager.GetValue("usuario") ?? string.Empty;
			string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
			// Only five module types are listed; rows sort by the friendly name, or by the module
			// code when that name is blank, ignoring case.
			string opcao = "Select modulo, amigavel, tipomodulo from aplicativos where empresa='" + EscapaSql(empresa) + "' and (trim(tipomodulo)='Dashboard Web' or trim(tipomodulo)='MyCheckList' or trim(tipomodulo)='IndicadoresEmpresariais' or trim(tipomodulo)='CentralContabil' or trim(tipomodulo)='AuditorFinanceiro') order by case when trim(coalesce(amigavel,''))='' then modulo else amigavel end collate nocase, modulo collate nocase";
			DataTable tranx ;

			grava_log("sqlap", opcao, "", 0);

			tranx = ExecutaSQLDataTable(opcao, fconexaoap(), "sqlite", "", "", 0);

			if (tranx != null && tranx.Rows.Count > 0)
			{
				// Adiciona um item vazio na lista de atualizações
				atualizacoes.Add(new SelectListItem { Text = Strings.Trim(""), Value = Strings.Trim("") });

				for (int i = 0; i <= tranx.Rows.Count - 1; i++)
				{
					string codigoModulo = snull(tranx.Rows[i]["modulo"], "");
					string descricaoModulo = snull(tranx.Rows[i]["amigavel"], "");
					// A module with no friendly name shows its code as the option text.
					if (string.IsNullOrWhiteSpace(descricaoModulo))
					{
						descricaoModulo = codigoModulo;
					}
					atualizacoes.Add(new SelectListItem { Text = Strings.Trim(descricaoModulo), Value = Strings.Trim(codigoModulo) });
				}
			}
			if (!string.IsNullOrEmpty(modulo))
			{
				// Marca o item selecionado na lista de atualizações
				var selectedItem = atualizacoes?.FirstOrDefault(x => x.Value == modulo);
				if (selectedItem != null)
				{
					selectedItem.Selected = true;
				}
			}
			ViewBag.modulos_autl = atualizacoes;
			if (modulo != null && modulo != "")
			{
				// The module name becomes part of a folder path, so the DentroDaPasta check below
				// rejects values like "../other" that would leave the company's intranet folder.
				string pastaIntranet = @mpathr() + "/" + empresa + "/intranet";
				string dir = pastaIntranet + "/" + modulo;
				if (DentroDaPasta(pastaIntranet, dir) && Directory.Exists(dir))
				{
					List<DashboardsOrder> dashboards_id = new List<DashboardsOrder>();
					dashboards_id = ObtenhaDashboardIdsPorProjeto(dir, modulo);
					// A blank first entry is added to the tab list only when the module folder
					// exists.
					abas.Add(new SelectListItem { Text = Strings.Trim(""), Value = Strings.Trim("") });
					foreach (DashboardsOrder dacc in dashboards_id)
					{
						bool permissao = false;
						if (perfil == "")
						{
							// The ini key has the form "<dashboardId>_<usuario>_permissao" in the
							// module's section, and only the exact trimmed text "True" grants
							// access, so "true" does not.
							string ssppp = Strings.Trim(rread1(mpath("") + "/config_dashboard.ini", modulo, dacc.Id + "_" + usuario + "_permissao", ""));
							if( ssppp == "True")
							{
								permissao = true;
							}
						}
						else
						{
							string login = ContextManager.GetValue("login");

							// This query filters by company and module only, not by the perfil
							// value, and it runs again for each dashboard.
							DataTable tr = ExecutaSQLDataTable("Select * from perfil where empresa='" + EscapaSql(empresa) + "' and modulo='" + EscapaSql(modulo) + "' and dashboards<>''", fconexaop(), "sqlite", "", "", 0);
							if (tr != null && tr.Rows.Count > 0)
							{
								for (int i = 0; i <= tr.Rows.Count - 1; i++)
								{
									// The list is split on commas without trimming, so "a,b"
									// contains "b" but "a, b" does not; one matching row is enough
									// to grant permission.
									if (snull(tr.Rows[i]["dashboards"], "").Split(',').Contains(dacc.Id))
									{
										permissao = true;
										break;
									}
								}
							}
						}
						abas.Add(new SelectListItem { Text = Strings.Trim(dacc.Name), Value = Strings.Trim(dacc.Id), Selected = permissao });
						
					}
				}
				
				
			}

			ViewBag.pabas = abas;
			ViewBag.perfil = perfil;
			return View();
        }


		/// <summary>
		/// Rebuilds autorizados so its primary key spans projeto, usuario and empresa, and gives
		/// every existing row the session's company.
		/// </summary>
		private void ajustecampos()
		{
			string connectionString = fconexaoup();

			using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
			{
				conn.Open();

				// All four steps share one transaction, so a failure at any step rolls back to the
				// original table.
				using (var transaction = conn.BeginTransaction())
				{
					using (var cmd = conn.CreateCommand())
					{
						try
						{
							// 1. Criar nova tabela com PK correta
							cmd.CommandText = @"
                CREATE TABLE autorizados_new (
                    projeto TEXT NOT NULL,
                    usuario TEXT NOT NULL,
                    empresa TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY (projeto, usuario, empresa)
                );";
							// Fails if autorizados_new already exists, which rolls the whole
							// rebuild back.
							cmd.ExecuteNonQuery();

							// 2. Copiar os dados atuais usando empresa da sessão
							string empresaSession = ContextManager.GetValue("lempresa") ?? string.Empty;

							cmd.CommandText = @"
                INSERT INTO autorizados_new (projeto, usuario, empresa)
                SELECT projeto, usuario, @empresa as empresa FROM autorizados;";
							cmd.Parameters.AddWithValue("@empresa", empresaSession);
							// Rows that share projeto and usuario in the old table collide on the
							// new key, which aborts the copy and rolls back.
							cmd.ExecuteNonQuery();
							// The parameter is cleared so the later DROP and RENAME statements run
							// on the same command without it.
							cmd.Parameters.Clear();

							// 3. Apagar a tabela antiga
							cmd.CommandText = "DROP TABLE autorizados;";
							cmd.ExecuteNonQuery();

							// 4. Renomear a nova tabela
							cmd.CommandText = "ALTER TABLE autorizados_new RENAME TO autorizados;";
							cmd.ExecuteNonQuery();

							// The order matters: the old table is dropped only after its rows are
							// copied, and the rename can only follow the drop.
							transaction.Commit();
						}
						catch
						{
							// The error is rethrown after rollback, so callers still see it.
							transaction.Rollback();
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Issues one ALTER TABLE per missing column; the return value of rodascalar is kept only
		/// in resultado and is checked after the autorizados statement.
		/// </summary>
		private void criacampos()
		{
			string forigem;
			string resultado;

			forigem = "ALTER TABLE usuarios ADD COLUMN arquivoex TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN gptkey TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE autorizados ADD COLUMN empresa TEXT";
			resultado = rodascalar(forigem, fconexaoup(), "sqlite");

			// The rebuild runs only when adding empresa to autorizados returns an empty string.
			if( resultado == "" )
			{
				ajustecampos();
			}

			forigem = "ALTER TABLE usuarios ADD COLUMN antkey TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN geminikey TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN gptplus TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN thtml TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN planilhaex TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN emailcc TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN emailcco TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN assunto TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN modolayout TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN whatsapp TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN inativo TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN idmobile TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			forigem = "ALTER TABLE usuarios ADD COLUMN deepkey TEXT";
			resultado = rodascalar(forigem, fconexaou(), "sqlite");

			// In this block, an exception from any statement skips the statements after it and is
			// discarded, while the statements before the block are not guarded.
			try
			{
				
				forigem = "ALTER TABLE aplicativos ADD COLUMN lAtivarInformacaoPorComponente TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE aplicativos ADD COLUMN olimpar TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE aplicativos ADD COLUMN porusuario TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE aplicativos ADD COLUMN habilitarnomeh TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE aplicativos ADD COLUMN inspector TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE aplicativos ADD COLUMN exportarcustomizado TEXT";
				resultado = rodascalar(forigem, fconexaoap(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN gptkey TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN antkey TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN geminikey TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE usuarios ADD COLUMN deepkey TEXT";
				resultado = rodascalar(forigem, fconexaou(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN gptplus TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN exigirdias TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN uazapiUrl TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE empresas ADD COLUMN uazapiInstanceToken TEXT";
				resultado = rodascalar(forigem, fconexaoemp(), "sqlite");

				forigem = "ALTER TABLE conexoes ADD COLUMN pheader TEXT";
				resultado = rodascalar(forigem, fconexaocon(), "sqlite");

				forigem = "ALTER TABLE conexoes ADD COLUMN bget TEXT";
				resultado = rodascalar(forigem, fconexaocon(), "sqlite");

				forigem = "ALTER TABLE conexoes ADD COLUMN autenticacao TEXT";
				resultado = rodascalar(forigem, fconexaocon(), "sqlite");

				forigem = "ALTER TABLE usuarios ADD COLUMN depara TEXT";
				resultado = rodascalar(forigem, fconexaou(), "sqlite");
			}
			catch
			{ 

			}
		}
	}
}

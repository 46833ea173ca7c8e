/*
 * Fills the ViewBag for the admin statistics page with counts of applications and users, a
 * licensed-user limit message and a new-project limit message. It returns early unless both the
 * application and company SQLite files exist. It first builds SQL filter fragments from the
 * logged-in user's module list and the selected company, then counts matching applications. The
 * user count comes from an external query configured for the company, or else from the local users
 * table, and is compared with the company's qtdusuarios value. Errors in the user-count section
 * are discarded so the project-limit step still runs; any other error becomes a notification
 * message.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using System.Net.Mail;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class AdminController: BaseController
	{
		public void estat_projetos()
		{
			// Exits with no ViewBag value set when either file is missing; the two paths are
			// resolved from different base directories.
			if (!System.IO.File.Exists(Directory.GetCurrentDirectory() + "/../BIWebIAdb/Aplicativos.db") | !System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db"))
			{
				return;
			}
			try
			{
				this.CarregarEstatisticasConexoesAgentes();
				this.CarregarNewsWhatsApp();
				this.CarregarNewsVersao();
				// Yields null when the ViewBag entry is missing or is not a SelectList; otherwise
				// one item is left out of the count.
				ViewBag.lblQtdEmpresasText = (ViewBag.ddlNomeEmpresa as SelectList)?.Count() - 1;
				var login = ContextManager.GetValue("login") ?? "";
				// modulos_aut is read as a comma-separated list; blank means no module filter.
				var modulos_aut                               = this.readu("modulos_aut", ContextManager.GetValue("login") ?? "");
				var aut_modulo                                = 0;
				var separador                                 = new string[]
				                                                {
				                                                };
				if (!string.IsNullOrEmpty( Strings.Trim(modulos_aut)))
				{
					separador = modulos_aut.Split(',');
				}
				var e  = "";
				var e2 = "";
				var e3 = "";
				if (!string.IsNullOrEmpty( Strings.Trim(modulos_aut)))
				{
					// UBound returns the last index, so every entry is visited. For "vendas, rh"
					// the loop gives e = "'vendas','rh'", and e2 holds the Cifra form of each
					// trimmed name in quotes, without quote doubling.
					for (int i = 0; i <= Information.UBound(separador, 1); i++)
					{
						if (!string.IsNullOrEmpty( Strings.Trim(e)) & i > 0)
						{
							e += ",";
						}
						if (!string.IsNullOrEmpty( Strings.Trim(e2)) & i > 0)
						{
							e2 += ",";
						}
						e  += "'" + Strings.Trim(separador[i]).Replace("'", "''") + "'";
						e2 += "'" + Cifra(Strings.Trim(separador[i]), "") + "'";
					}
					if (!string.IsNullOrEmpty( Strings.Trim(e)))
					{
						e3 = " and (modulo in (" + e + ") or modulo in (" + e2 + "))";
						e  = " and (modulo in (" + e + ") or modulo in (" + e2 + "))";
					}
				}
				else
				{
					// With no module list, the configuration setting "true" makes the count query
					// match nothing for every login except adm and master.
					if (cread(mpathr() + "/config.ini", "somentecomcenario", "", 0) == "true" & ContextManager.GetValue("login") != "adm" & ContextManager.GetValue("login") != "master")
					{
						e = " and 1=0";
					}
				}
				string i2 = "";
				string e4 = "";
				// "Selecione uma empresa" means no company is chosen, so i2 and e4 stay empty and
				// no company filter applies.
				if ((ContextManager.GetValue("lempresa") ?? "") != "Selecione uma empresa")
				{
					i2 = " and (empresa='" + ContextManager.GetValue("lempresa")?.Replace("'", "''") + "' or empresa='" + Cifra(ContextManager.GetValue("lempresa") ?? "", "") + "')";
					e4 = "where (empresa='" + ContextManager.GetValue("lempresa")?.Replace("'", "''") + "' or empresa='" + Cifra(ContextManager.GetValue("lempresa") ?? "", "") + "')";
				}
				// With no company and no modules this is "SELECT count(*) from aplicativos where
				// 1=1".
				string e5 =  "SELECT count(*) from aplicativos " + (string.IsNullOrEmpty(e4) ? "where 1=1" : e4) + e;
				DataTable dt = ExecutaSQLDataTable(e5, fconexaoap(), "sqlite");
				try
				{
					if (dt != null && dt.Rows.Count > 0)
					{
						ViewBag.lblQtdAplicativosText = Strings.Trim(dt.Rows[0][0].ToString());
					}

					// The external path is taken only when the query, connection and driver
					// settings for the company are all non-blank.
					var external_sql    = obtem_externo("sql_externocad", ContextManager.GetValue("lempresa") ?? "");
					var external_bd     = obtem_externo("conexao_externo", ContextManager.GetValue("lempresa") ?? "");
					var external_driver = obtem_externo("tipo_externo", ContextManager.GetValue("lempresa") ?? "").ToLower();
					if (!string.IsNullOrEmpty( Strings.Trim(external_sql)) & !string.IsNullOrEmpty( Strings.Trim(external_bd)) & !string.IsNullOrEmpty( Strings.Trim(external_driver)))
					{
						external_sql = Strings.Replace(external_sql, "#login#", ContextManager.GetValue("login")?.Replace("'", "''")) ?? "";
						// Captured before the #senha# substitution, so the logged text keeps that
						// placeholder.
						var log_sql = external_sql;
						external_sql = Strings.Replace(external_sql, "#senha#", ContextManager.GetValue("senha")?.Replace("'", "''")) ?? "";
						var where_empresa = "";
						var qsqle         = external_sql;
						if ((ContextManager.GetValue("lempresa") ?? "") != "Selecione uma empresa")
						{
							// The lowercased query is searched for "where" anywhere in its text to
							// choose between starting a WHERE clause and extending one.
							if (Strings.LCase(external_sql).IndexOf("where") == -1)
							{
								where_empresa = " where empresa='" + ContextManager.GetValue("lempresa")?.Replace("'", "''") + "'";
							}
							else
							{
								where_empresa = " and empresa='" + ContextManager.GetValue("lempresa")?.Replace("'", "''") + "'";
							}
						}
						external_sql += where_empresa;
						var tipoc = acha_tipoc(Strings.Trim(external_driver));
						var ctx   = ContextManager.GetCurrentCtx();
						grava_log("sqle22: " + external_driver, log_sql + where_empresa, "", 0);
						// A null result sends control to the retry below, which uses a rewritten
						// connection string.
						DataTable db = ExecutaSQLDataTable(external_sql, external_bd, tipoc);
						if (db != null)
						{
							ViewBag.lblQtdUsuariosText = Strings.Trim(db.Rows.Count.ToString());
							var query3             = "Select * from empresas " + e4;
							grava_log("sqle2: ", query3, fconexaoemp(), 0);
							var dbe = ExecutaSQLDataTable(query3, fconexaoemp(), "sqlite");
							if ((dbe != null) && dbe.Rows.Count > 0)
							{
								var conemp = snull(dbe.Rows[0]["qtdusuarios"], "");
								if (Information.IsNumeric(conemp))
								{
									// Only the first empresas row is read; a non-numeric
									// qtdusuarios leaves the limit message unset.
									if (db.Rows.Count >= int.Parse(conemp))
									{
										ViewBag.limiteInnerText = "Você atingiu o limite de usuários licenciados.<BR>Aumente seu limite para continuar adicionando outros usuários.";
										ViewBag.limiteVisible   = true;
									}
								}
							}
						}
						else
						{
							// Restores the query as it was before the company filter was appended,
							// and replaces "path" in the connection string with the current
							// directory.
							external_sql = qsqle;
							DataTable dbe = ExecutaSQLDataTable(external_sql, Strings.Replace(external_bd,"path", Directory.GetCurrentDirectory()) ?? "", tipoc);
							if (dbe != null)
							{
								ViewBag.lblQtdUsuariosText = Strings.Trim(dbe.Rows.Count.ToString());
								var query3             = "Select * from empresas " + e4;
								grava_log("sqle4: ", query3, fconexaoemp(), 0);
								var dbe34 = ExecutaSQLDataTable(query3, fconexaoemp(), "sqlite");
								if ((dbe34 != null) && dbe34.Rows.Count > 0)
								{
									var conemp = snull(dbe34.Rows[0]["qtdusuarios"], "");
									if (Information.IsNumeric(conemp))
									{
										if (dbe.Rows.Count >= int.Parse(conemp))
										{
											ViewBag.limiteInnerText = "Você atingiu o limite de usuários licenciados.<BR>Aumente seu limite para continuar adicionando outros usuários.";
											ViewBag.limiteVisible   = true;
										}
									}
								}
							}
						}
					}
					else
					{
						string lempresa = ContextManager.GetValue("lempresa") ?? "";
						int qtde = 0;
						string where1 = "";
						if (lempresa != "Selecione uma empresa")
						{
							// Matches the company by plain or Cifra name and leaves out rows whose
							// multi column is 'True'.
							where1 = " where (empresa = '" + lempresa.Replace("'", "''") + "' or empresa = '" + Cifra(lempresa, "") + "') and multi<>'True'";
						}
						if (System.IO.File.Exists(mpathr() + "/../BIWebIAdb/User.db"))
						{
							var query1 =  "Select count(*) from usuarios " + where1;
							DataTable dt1 = ExecutaSQLDataTable(query1,fconexaou(), "sqlite");
							if (dt1 != null)
							{
								if (dt1.Rows.Count > 0)
								{
									// The first cell of the count(*) result holds the number of
									// users.
									qtde = (int.Parse( dt1?.Rows[0][0].ToString() ?? "0"));
								}
							}
						}
						else
						{
							qtde = 0;
						}
						var query     = "Select * from empresas " + e4;
						DataTable     dt2 = ExecutaSQLDataTable(query,fconexaoemp(), "sqlite");
						if ((dt2 != null) && dt2.Rows.Count > 0)
						{
							var conemp = snull(dt2.Rows[0]["qtdusuarios"], "");
							if (Information.IsNumeric(conemp))
							{
								// For qtdusuarios 10 and qtde 7 the else branch shows "Restam 3
								// licenciamentos."; at qtde 10 or more the limit message is shown
								// instead.
								if (qtde >= double.Parse(conemp))
								{
									ViewBag.limiteInnerText = "Você atingiu o limite de usuários licenciados. Aumente seu limite para continuar adicionando outros.";
									ViewBag.limiteVisible   = true;
								}
								else
								{
									ViewBag.limiteInnerText = "Restam " + Strings.Trim((double.Parse(conemp) - qtde).ToString()) + " licenciamentos.";
									ViewBag.limiteVisible   = true;
								}
							}
						}
						ViewBag.lblQtdUsuariosText = Strings.Trim(qtde.ToString());
						// When the company's licensing file exists, the displayed count is
						// replaced by the "ativos" context value.
						if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/licenciamento_" + ContextManager.GetValue("cnpj") + ".dll"))
						{
							ViewBag.lblQtdUsuariosText = Strings.Trim(ContextManager.GetValue("ativos"));
						}
					}
				}
				catch (Exception)
				{
				}
				// Runs even after a failure in the user section, because the inner catch discards
				// its exceptions.
				var ulim = readu("llimpro", ContextManager.GetValue("login") ?? "");
				var pulim = readu("ulimpro", ContextManager.GetValue("login") ?? "");
				// A non-numeric pulim counts as zero, while a non-numeric ulim hides the
				// project-limit label entirely.
				if (!Information.IsNumeric(pulim))
				{
					pulim = "0";
				}
				if (Information.IsNumeric(pulim) & Information.IsNumeric(ulim))
				{
					ViewBag.limiteproVisible = true;
					// For ulim 5 and pulim 2 the text is "Limite de novos projetos: 3"; when pulim
					// reaches 5 the limit-reached text is shown.
					if (Conversion.Val(pulim) >= Conversion.Val(ulim))
					{
						ViewBag.limiteproInnerText = "Limite de novos projetos atingido: " + Strings.Trim(ulim);
					}
					else if (Conversion.Val(ulim) > 0)
					{
						ViewBag.limiteproInnerText = "Limite de novos projetos: " + Strings.Trim((Conversion.Val(ulim) - Conversion.Val(pulim)).ToString());
					}
				}
			}
			catch (Exception e7)
			{
				// ViewBag values set before the failure are kept; only the notification is added.
				ViewBag.MensagemNotificacao = msg("Erro ao ler estatistica: " + e7.Message, "erro");
			}
		}
	}
}

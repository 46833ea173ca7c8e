/*
 * Resolves a database connection string for a named connection and serves the per-component files
 * of a dashboard. reg_con reads the company's row from the SQLite table conexoes and builds a
 * provider string from its fields with DevExpress XPO helpers. A decrypted custom string, from the
 * session or the row, replaces that provider string whenever it is non-empty. The dashboard
 * actions work on "<componenteId>.ini" files under the folder returned by pathformat, and act only
 * when dentroDaPasta confirms that the resolved file lies inside that folder.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class DefaultWebController : BaseController
	{
		/// <summary>
		/// Looks up the row matching the session company and the name in vcon. Returns "" when no
		/// row matches or the type is not recognised. Any exception is caught and its message is
		/// returned, prefixed with text, in place of a connection string.
		/// </summary>
		public string reg_con(object vcon)
		{
			string registrystrconect = "";
			try
			{
				string empresa = Session("lempresa");
				string usuario = Session("login");
				// Single quotes are doubled because both values are interpolated into SQL string
				// literals.
				string empresaSql = (empresa ?? "").Replace("'", "''");
				string vconSql = (vcon?.ToString() ?? "").Replace("'", "''");
				var dtcon = ExecutaSQLDataTable($@"Select * from conexoes where empresa='{empresaSql}' and nome='{vconSql}'", fconexaocon(), "sqlite");
				if (dtcon is not null && dtcon.Rows.Count > 0)
				{
					var fitipo = snull(dtcon.Rows[0]["tipo"], "");
					var fidatasource = snull(dtcon.Rows[0]["datasource"], "");
					var fiservidor = snull(dtcon.Rows[0]["servidor"], "");
					var filogin = snull(dtcon.Rows[0]["login"], "");
					var fisenha = snull(dtcon.Rows[0]["senha"], "");
					var ficstring = snull(dtcon.Rows[0]["cstring"], "");
					var fiservidor_tcp = fiservidor;
					// The stored string is decrypted, its line breaks are turned into spaces, and
					// every "#senha#" placeholder is filled with the row's senha column.
					if (!string.IsNullOrEmpty(ficstring))
					{
						ficstring = decifrar(ficstring, false);
						ficstring = Strings.Replace(ficstring, "\r", " ", 1, -1, CompareMethod.Binary);
						ficstring = Strings.Replace(ficstring, "\n", " ", 1, -1, CompareMethod.Binary);
						ficstring = Strings.Replace(ficstring, "#senha#", fisenha, 1, -1, CompareMethod.Binary);
					}
					var fistring = Session("empstring");
					if (!string.IsNullOrEmpty(fistring))
					{
						var empsenhastringweb = decifrar(snull(dtcon.Rows[0]["empsenhastringweb"], ""), false);
						fistring = decifrar(fistring, false);
						fistring = Strings.Replace(fistring, "\r", " ", 1, -1, CompareMethod.Binary);
						fistring = Strings.Replace(fistring, "\n", " ", 1, -1, CompareMethod.Binary);
						fistring = Strings.Replace(fistring, "#senha#", empsenhastringweb, 1, -1, CompareMethod.Binary);
					}
					var fitipostring = Session("emptipostring");
					if (!string.IsNullOrEmpty(fitipostring))
					{
						fitipostring = decifrar(fitipostring, false);
					}
					var fustring = Session("ustring");
					var fitconexao = Session("tconexao");
					if (!string.IsNullOrEmpty(fitconexao))
					{
						fitconexao = decifrar(fitconexao, false);
					}
					if (!string.IsNullOrEmpty(fustring))
					{
						fustring = decifrar(fustring, false);
					}
					// With no user string in the session, the row's own cstring and tipo are used.
					// After the next block, ficstring holds the decrypted session ustring if one
					// exists, and otherwise the row's decrypted cstring.
					if (string.IsNullOrEmpty(fustring))
					{
						fustring = ficstring;
						fitconexao = fitipo;
					}

					if (!string.IsNullOrEmpty(fustring))
					{
						ficstring = fustring;
					}

					// The position is taken from the final, decrypted string that is cut below.
					var ftdirect = Strings.InStr(Strings.LCase(ficstring), "direct", CompareMethod.Binary);
					// InStr is 1-based and runs on the lowercased copy, so any casing of "direct"
					// matches. For "Data Source=x;Direct=1", the position is 15 and Mid keeps the
					// first 14 characters, "Data Source=x;". A match at position 1 leaves an empty
					// string, so the provider-built string is then kept.
					if (ftdirect > 0)
					{
						ficstring = Strings.Mid(ficstring, 1, ftdirect - 1);
					}

					// The raw type is stored before the switch, so it is recorded even when the
					// type is unsupported.
					ContextManager.SetValue("tipo", fitipo);

					// The type is matched trimmed and lowercased. Each branch builds a string from
					// the row's fields, and a non-empty ficstring then replaces it.
					switch (Strings.Trim(Strings.LCase(fitipo)) ?? "")
					{
						case "sybase":
							registrystrconect = DevExpress.Xpo.DB.AdvantageConnectionProvider.GetConnectionString(fidatasource, filogin, fisenha);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "oracle":
							registrystrconect = DevExpress.Xpo.DB.OracleConnectionProvider.GetConnectionString(fiservidor, filogin, fisenha);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "sqlite":
							registrystrconect = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(fidatasource);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "sql":
							// TrustServerCertificate=True is appended only to the generated SQL
							// Server string. An override string replaces it entirely.
							registrystrconect = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(fiservidor, filogin, fisenha, fidatasource) + ";TrustServerCertificate=True";
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "access":
							// The Access file path is built from the row's servidor field, not
							// datasource, placed under the company's upload folder.
							string cdataaccess = mpathr() + "/" + empresa + "/upload/" + fiservidor_tcp;
							registrystrconect = DevExpress.Xpo.DB.AccessConnectionProvider.GetConnectionString(cdataaccess);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "mysql":
							string fimysqlport = "";
							// A "host:port" value is split at the first colon. For example,
							// "db.local:3307" becomes host "db.local" and port 3307. A non-numeric
							// port makes int.Parse throw, which ends in the catch's error message.
							var ffimysqlport = Strings.InStr(fiservidor, ":", CompareMethod.Binary);
							if (ffimysqlport > 0)
							{
								fimysqlport = Strings.Mid(fiservidor, ffimysqlport + 1);
								fiservidor = Strings.Mid(fiservidor, 1, ffimysqlport - 1);
							}
							if (string.IsNullOrEmpty(fimysqlport))
								registrystrconect = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(fiservidor, filogin, fisenha, fidatasource);
							else
								registrystrconect = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(fiservidor, int.Parse(fimysqlport), filogin, fisenha, fidatasource);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "firebird":
							registrystrconect = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(filogin, fisenha, fiservidor);
							if (!string.IsNullOrEmpty(ficstring))
							{
								registrystrconect = ficstring;
							}

							break;
						case "postgre":
							string fipostgreport = "";
							var fipostgreptport = Strings.InStr(fiservidor, ":", CompareMethod.Binary);
							if (fipostgreptport > 0)
							{
								fipostgreport = Strings.Mid(fiservidor, fipostgreptport + 1);
								fiservidor = Strings.Mid(fiservidor, 1, fipostgreptport - 1);
							}

							// Unlike the MySQL branch, a missing or non-numeric port falls back to
							// the overload without a port instead of throwing.
							if (!Versioned.IsNumeric(fipostgreport))
							{
								registrystrconect = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(fiservidor, filogin, fisenha, fidatasource);
								if (!string.IsNullOrEmpty(ficstring))
								{
									registrystrconect = ficstring;
								}
							}
							else
							{
								registrystrconect = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(fiservidor, int.Parse(fipostgreport), filogin, fisenha, fidatasource);
								if (!string.IsNullOrEmpty(ficstring))
								{
									registrystrconect = ficstring;
								}
							}

							break;
						default:
							// An unknown type returns "" even when a custom string was found.
							return "";
					}
				}

				return registrystrconect;
			}
			catch (Exception ex)
			{
				return $"Erro ao gerar query: {ex.Message}";
			}
		}

		/// <summary>
		/// Returns "OK" after deleting the file and the exception message on failure. It returns
		/// null when the file does not exist or resolves outside the dashboard folder.
		/// </summary>
		[HttpPost]
		public string DeletaComponente([FromBody] Prop dados)
		{
			string dashBoardPath = dados.path;
			string dashBoard = dados.dashboard;
			string componenteId = dados.componenteId;
			try
			{
				var path = pathformat(dashBoard);
				var fpath = path + "/" + componenteId + ".ini";
				if (dentroDaPasta(path, fpath) && System.IO.File.Exists(fpath))
				{
					System.IO.File.Delete(fpath);
					return "OK";
				}
			}
			catch (Exception e)
			{
				return e.Message;
			}
			return null;
		}
		/// <summary>
		/// Creates the dashboard folder if missing and logs the target path. Its lines are read
		/// only when the file passes the folder check and exists; otherwise estilo stays null when
		/// passed to rreadv1. Twelve keys are read from the section
		/// "&lt;dashboardId&gt;_&lt;componenteId&gt;": six title properties for each of the ENVIAR
		/// and LIMPAR suffixes. Each value is trimmed and copied into the matching Configuracao
		/// property.
		/// </summary>
		[HttpPost]
		public Configuracao ObterCssFormatacaoComponenteDashboardParam([FromBody] Prop dados)
		{
			string dashboardId = dados.dashboardId;
			string componenteId = dados.componenteId;
			string path = pathformat(dashboardId);
			if (!System.IO.Directory.Exists(path))
			{
				CreateDirectory1(path);
			}

			string[]? estilo = null;
			grava_log("path formatacao", path + "/" + componenteId + ".ini", "", 0);
			if (dentroDaPasta(path, path + "/" + componenteId + ".ini") && System.IO.File.Exists(path + "/" + componenteId + ".ini"))
			{
				estilo = System.IO.File.ReadAllLines(path + "/" + componenteId + ".ini");
			}

			var enviarFontCor = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-colorENVIAR", ""));
			var enviarFontSize = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-sizeENVIAR", ""));
			var enviarItalic = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-italicENVIAR", ""));
			var enviarBold = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-boldENVIAR", ""));
			var enviarUnderline = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-underlineENVIAR", ""));
			var enviarColorBackground = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-color-backgroundENVIAR", ""));
			var limparFontCor = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-colorLIMPAR", ""));
			var limparFontSize = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-sizeLIMPAR", ""));
			var limparItalic = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-italicLIMPAR", ""));
			var limparBold = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-boldLIMPAR", ""));
			var limparUnderline = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-underlineLIMPAR", ""));
			var limparBackground = Strings.Trim(rreadv1(estilo, dashboardId + "_" + componenteId, "title-font-color-backgroundLIMPAR", ""));

			Configuracao config = new Configuracao();
			config.FontColorENVIAR = enviarFontCor;
			config.FontSizeENVIAR = enviarFontSize;
			config.ItalicENVIAR = enviarItalic;
			config.BoldENVIAR = enviarBold;
			config.UnderlineENVIAR = enviarUnderline;
			config.ColorBackgroundENVIAR = enviarColorBackground;
			config.FontColorLIMPAR = limparFontCor;
			config.FontSizeLIMPAR = limparFontSize;
			config.ItalicLIMPAR = limparItalic;
			config.BoldLIMPAR = limparBold;
			config.UnderlineLIMPAR = limparUnderline;
			config.ColorBackgroundLIMPAR = limparBackground;

			return config;
		}


		/// <summary>
		/// The trailing "/" added before GetFullPath makes the base end in a separator. Without it,
		/// a sibling such as "dash10/x.ini" would pass the prefix test for folder "dash1". The
		/// comparison is ordinal, so it is case-sensitive. Any exception from path resolution
		/// yields false.
		/// </summary>
		private static bool dentroDaPasta(string pasta, string arquivo)
		{
			try
			{
				var basePath = System.IO.Path.GetFullPath(pasta + "/");
				var fullPath = System.IO.Path.GetFullPath(arquivo);
				return fullPath.StartsWith(basePath, StringComparison.Ordinal);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// An id whose first 12 characters are "__snapshot__", in any casing, is replaced by the
		/// value stored under snapshot_dashboard_original when one exists. Otherwise the given id
		/// is kept as is.
		/// </summary>
		[HttpPost]
		public void setaid([FromBody] Prop dados)
		{
			string dashboardid = dados.dashboardId;
			if (Strings.Left(dashboardid, 12).Equals("__snapshot__", StringComparison.OrdinalIgnoreCase))
			{
				dashboardid = ContextManager.GetValue("snapshot_dashboard_original") ?? dashboardid;
			}
			ContextManager.SetValue("dashboardid", dashboardid);
		}

	}
}

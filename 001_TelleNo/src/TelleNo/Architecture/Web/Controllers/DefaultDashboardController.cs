/*
 * Sets up the dashboard server for one request from the values stored in the user's session. The
 * constructor reads the company, module and login, sets resource-access and drawing-engine rules,
 * loads connections through le_conexoes, and attaches its handlers to the shared configurator. The
 * configurator then calls those handlers as it works: building a per-user data-source cache key,
 * picking color palettes from ini and text files, feeding Excel sources from a local upload or a
 * Google Drive download, redirecting extract connections to offline files and checking custom SQL.
 * The handlers share state through ContextManager values and the fields vvempresa, modulo and
 * login, so the constructor must fill these before any handler runs.
 */
using TelleNo.Architecture.Web.Services;
using DevExpress.DataAccess.Excel;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.Security.Resources;
using GoogleApi;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class DefaultDashboardController : DashboardController
	{
		private readonly DashboardConfigurator _configurator;

		private readonly bool _desativarCachesDashboard;

		/// <summary>
		/// Filled from the session in the constructor and used in the cache key and in the context
		/// keys that the Excel handler builds.
		/// </summary>
		public string modulo = "";

		public string vvempresa = "";

		public string login = "";

		private readonly IMemoryCache _cache;

		private List<Itemsparametros> listparam = new List<Itemsparametros>();

		/// <summary>
		/// Stays null unless the constructor finds an expired session, in which case it holds the
		/// redirect that OnActionExecuting returns.
		/// </summary>
		private IActionResult _sessaoExpirada;

		/// <summary>
		/// The constructor reads the session once, so every later handler on this instance sees the
		/// company, module and login from the moment it was built.
		/// </summary>
		public DefaultDashboardController(DashboardConfigurator configurator, IDataProtectionProvider dataProtectionProvider = null, IMemoryCache cache = null)
			: base(configurator, dataProtectionProvider)
		{
			BaseController baseController = new BaseController();
			_configurator = configurator;
			_cache = cache;
			_desativarCachesDashboard = false;
			vvempresa = baseController.Session("lempresa");
			modulo = baseController.Session("modulo");
			// Each "||" is turned back into "+" before decifrar, so a stored value such as "ab||c"
			// is passed on as "ab+c".
			login = baseController.decifrar(baseController.Session("login").Replace("||", "+"), false, false, "");
			// The decrypted login goes into the context so that temustring and the Excel handler
			// can read it without a controller.
			ContextManager.SetValue("login", login);
			string adm = baseController.Session("adm");
			string ativarOcultarModoCliente = baseController.Session("ativarocultarmodocliente");
			try
			{
				// Limits the static resources the dashboard may load to the company folder, e.g.
				// working directory C:\app and company X give "C:/app/X". Any failure is ignored,
				// so the constructor still finishes.
				global::DevExpress.Security.Resources.AccessSettings.StaticResources.SetRules(new IAccessRule[1] { DirectoryAccessRule.Allow(new string[1] { Directory.GetCurrentDirectory().Replace("\\", "/") + "/" + vvempresa }) });
			}
			catch (Exception)
			{
			}
			// The Skia engine is used for rendering on any platform other than Windows.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				global::DevExpress.Drawing.Settings.DrawingEngine = global::DevExpress.Drawing.DrawingEngine.Skia;
			}
			DashboardState dashboardState = new DashboardState();
			// The access-audit module replaces the company in both the context and the field, and
			// this happens before le_conexoes receives vvempresa.
			if (modulo == "AuditoriaAcesso")
			{
				ContextManager.SetValue("lempresa", "AuditoriaAcesso");
				vvempresa = "AuditoriaAcesso";
			}
			// "sessao" signals an expired session. A constructor cannot return the redirect, so it
			// is kept and answered in place of the action.
			if (le_conexoes(_configurator, adm, null, login, ativarOcultarModoCliente, vvempresa) == "sessao")
			{
				baseController.grava_log("ctx-2a", ContextManager.Getctx());
				this.ViewBag.MensagemErro = "Sua sessão expirou. Por favor, faça login novamente.";
				baseController.grava_log("expirou..", "");
				_sessaoExpirada = this.RedirectToAction("modulos_sair", "modulos_sair");
			}
			// Handlers are attached in this order, and two are attached to
			// ConfigureDataConnection; dash_config runs second, so for extract connections its
			// parameters are the ones left on the event.
			configurator.ConnectionError += ConnectionError;
			configurator.CustomParameters += CustomParameters;
			// Custom SQL is allowed here, but every query still passes through ValidateQuery,
			// which can mark it invalid.
			configurator.AllowExecutingCustomSql = true;
			configurator.ConfigureDataConnection += DashboardConfigurator_ConfigureDataConnection;
			configurator.DataLoading += dataloading;
			configurator.ConfigureDataConnection += dash_config;
			configurator.ConfigureDataReloadingTimeout += Datareloading;
			configurator.ExcelDataSourceBeforeFill += DefaultOnExcelDataSourceBeforeFill;
			configurator.CustomPalette += Default_CustomPalette;
			configurator.ValidateCustomSqlQuery += ValidateQuery;
			this.ViewBag.dlimitegrade = LimitVisibleDataMode.DesignerAndViewer;
			configurator.DataSourceCacheKeyCreated += DashboardConfigurator_DataSourceCacheKeyCreated;
		}

		/// <summary>
		/// Runs before each action. The ??= keeps any result an earlier filter already set.
		/// Otherwise it puts the stored redirect in place of the action, and when no session
		/// expired the result stays null and the action runs.
		/// </summary>
		public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
		{
			base.OnActionExecuting(context);
			context.Result ??= _sessaoExpirada;
		}

		private void DashboardConfigurator_DataSourceCacheKeyCreated(object sender, DataSourceCacheKeyCreatedEventArgs e)
		{
			try
			{
				string dashboardId = ContextManager.GetValue("dashboardid");
				string revisaoCache = ContextManager.GetValue("dashboard_cache_revisao") ?? "";
				string chaveCache = "cp_mybi_" + ContextManager.GetCurrentCtx() + "_" + vvempresa + "_" + modulo.Replace("-", "").Replace(" ", "") + "_" + dashboardId + "_" + login + "_" + ContextManager.GetValue("nomeConexao") + "_" + ContextManager.GetValue("nomebanco") + "_" + revisaoCache;
				chaveCache = chaveCache.Replace("-", "").Replace("@", "_").Replace(".", "_");
				// Admin users get the current time to the second appended, so their key changes
				// every second and they do not share cached data with earlier requests.
				if (ContextManager.GetValue("adm") == "sim")
				{
					string dataHora = DateTime.Now.ToString("yyyyMMddHHmmss");
					chaveCache = chaveCache + "_" + dataHora;
				}
				// The first key built is stored as cusparam. Once cusparam is set, the key is
				// taken from the session's cusparam instead of the one just built.
				if (string.IsNullOrEmpty(Strings.Trim(ContextManager.GetValue("cusparam"))))
				{
					ContextManager.SetValue("cusparam", chaveCache);
				}
				else
				{
					BaseController baseController = new BaseController();
					chaveCache = baseController.Session("cusparam");
				}
				e.Key.CustomData.Add("UserId", chaveCache.ToString());
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Returns def for null or DBNull and otherwise the value's text, e.g. snull(DBNull.Value,
		/// "0") gives "0" and snull(5) gives "5".
		/// </summary>
		public string snull(object txt, string def = "")
		{
			string result = def;
			try
			{
				if (txt == null)
				{
					return def;
				}
				if (txt == DBNull.Value)
				{
					return def;
				}
				result = ((txt != null) ? txt.ToString() : null) ?? def;
			}
			catch (Exception)
			{
			}
			return result;
		}

		[HttpPost]
		public JsonResult ObtenhaCorPaletaGeral(string path, string dashboard)
		{
			try
			{
				BaseController baseController = new BaseController();
				string pastaModulo = baseController.mpathr() + "/" + baseController.Session("lempresa") + "/TXTs/" + ContextManager.GetValue("modulo");
				string paletaProjeto = baseController.rread1(pastaModulo + "/paleta_do_projeto.ini", string.Empty, "paletas_cores");
				if (!string.IsNullOrEmpty(paletaProjeto))
				{
					string paletasCores = ObtenhaPaletasCores();
					string[] paletas = paletasCores.Split("|");
					foreach (string paleta in paletas)
					{
						if (!(paleta == string.Empty))
						{
							string nomePaleta = paleta.Split("!")[0];
							if ((Strings.Trim(nomePaleta) ?? "") == (Strings.Trim(paletaProjeto) ?? ""))
							{
								string coresPaleta = paleta.Split("!")[1];
								return base.Json((object)new RespostaCor<string>(coresPaleta));
							}
						}
					}
				}
				// This point is reached when no project palette is set or none matched. When
				// paletaoriginal is "true", an empty color is returned.
				string paletaOriginal = Strings.Trim(baseController.cread(baseController.mpathr() + "/config.ini", "paletaoriginal"));
				if (paletaOriginal != "true")
				{
					string nomeArquivoCores = "CoresMyBIPadrao.txt";
					string arquivoCores = baseController.mpathr() + "/" + nomeArquivoCores;
					if (!System.IO.File.Exists(arquivoCores))
					{
						// If the default file is missing, the _novo file is renamed into its
						// place. If that file is missing too, Move throws and the catch below
						// returns the error reply.
						System.IO.File.Move(baseController.mpathr() + "/CoresMyBIPadrao_novo.txt", arquivoCores);
					}
					if (System.IO.File.Exists(arquivoCores))
					{
						string linhaCores = null;
						using (StreamReader streamReader = new StreamReader(arquivoCores, Encoding.Default))
						{
							if (streamReader.Peek() != -1)
							{
								linhaCores = Strings.Trim(streamReader.ReadLine());
							}
						}
						// Only the first line of the file is used. The first non-empty entry wins,
						// and its text before "!" is returned.
						if (!string.IsNullOrEmpty(linhaCores))
						{
							string[] paletasPadrao = linhaCores.Split("|");
							foreach (string paletaPadrao in paletasPadrao)
							{
								if (!string.IsNullOrEmpty(paletaPadrao))
								{
									string coresPadrao = paletaPadrao.Split("!")[0];
									return base.Json((object)new RespostaCor<string>(coresPadrao));
								}
							}
						}
					}
				}
				return base.Json((object)new RespostaCor<string>(""));
			}
			catch (Exception ex)
			{
				// The error reply carries an empty color and the exception message.
				return base.Json((object)new RespostaCorErro<string, string>("", ex.Message));
			}
		}

		/// <summary>
		/// Sets the dashboard palette using the same lookup as ObtenhaCorPaletaGeral, but parses
		/// every color. Colors inside an entry are separated by "-".
		/// </summary>
		private void Default_CustomPalette(object sender, CustomPaletteWebEventArgs e)
		{
			BaseController baseController = new BaseController();
			string pastaModulo = baseController.mpathr() + "/" + baseController.Session("lempresa") + "/TXTs/" + ContextManager.GetValue("modulo");
			string paletaProjeto = baseController.rread1(pastaModulo + "/paleta_do_projeto.ini", string.Empty, "paletas_cores");
			if (!string.IsNullOrEmpty(paletaProjeto))
			{
				string idDashboard = baseController.pathformat(e.DashboardId.ToString());
				List<Color> listaCores = new List<Color>();
				string paletasCores = ObtenhaPaletasCores();
				string[] paletas = paletasCores.Split("|");
				foreach (string paleta in paletas)
				{
					if (!(paleta == string.Empty))
					{
						string nomePaleta = paleta.Split("!")[0];
						if ((Strings.Trim(nomePaleta) ?? "") == (Strings.Trim(paletaProjeto) ?? ""))
						{
							string[] cores = paleta.Split("!")[1].Split("-");
							int ultimoIndice = cores.Length - 1;
							for (int j = 0; j <= ultimoIndice; j++)
							{
								Color cor = default(Color);
								// InStr is 1-based and returns 0 when "rgb" is absent, so such
								// colors go to FromHtml. Any other color gives its first three
								// digit runs as red, green and blue, e.g. "rgb(10, 20, 30)" gives
								// 10, 20, 30.
								if (Strings.InStr(cores[j], "rgb") == 0)
								{
									cor = ColorTranslator.FromHtml(cores[j]);
								}
								else
								{
									MatchCollection matchCollection = Regex.Matches(cores[j], "\\d+");
									int red = Convert.ToInt32(matchCollection[0].Value);
									int green = Convert.ToInt32(matchCollection[1].Value);
									int blue = Convert.ToInt32(matchCollection[2].Value);
									cor = Color.FromArgb(red, green, blue);
								}
								listaCores.Add(cor);
							}
							e.Palette = new DashboardPalette(listaCores);
						}
					}
				}
				// Returns here even when no name matched, so the default file is never read while
				// a project palette is configured.
				return;
			}
			string paletaOriginal = Strings.Trim(baseController.cread(baseController.mpathr() + "/config.ini", "paletaoriginal"));
			if (paletaOriginal == "true")
			{
				return;
			}
			string nomeArquivoCores = "CoresMyBIPadrao.txt";
			string arquivoCores = baseController.mpathr() + "/" + nomeArquivoCores;
			if (!System.IO.File.Exists(arquivoCores))
			{
				System.IO.File.Move(baseController.mpathr() + "/CoresMyBIPadrao_novo.txt", arquivoCores);
			}
			if (!System.IO.File.Exists(arquivoCores))
			{
				return;
			}
			string linhaCores = null;
			using (StreamReader streamReader = new StreamReader(arquivoCores, Encoding.Default))
			{
				if (streamReader.Peek() != -1)
				{
					linhaCores = Strings.Trim(streamReader.ReadLine());
				}
			}
			if (string.IsNullOrEmpty(linhaCores))
			{
				return;
			}
			string[] paletasPadrao = linhaCores.Split("|");
			// Each non-empty entry replaces e.Palette, so the last non-empty entry on the line is
			// the one that remains.
			foreach (string paletaPadrao in paletasPadrao)
			{
				List<Color> listaCores = new List<Color>();
				if (string.IsNullOrEmpty(paletaPadrao))
				{
					continue;
				}
				string[] cores = paletaPadrao.Split("!")[0].Split("-");
				int ultimoIndice = cores.Length - 1;
				for (int k = 0; k <= ultimoIndice; k++)
				{
					Color cor = default(Color);
					if (Strings.InStr(cores[k], "rgb") == 0)
					{
						cor = ColorTranslator.FromHtml(cores[k]);
					}
					else
					{
						// Matches only alpha written as "0." followed by digits. Alpha becomes
						// opacity times 255, rounded by Convert.ToInt32, e.g. "rgba(255, 0, 0,
						// 0.5)" gives 127.5, which rounds to 128. A color that does not match
						// keeps default(Color), whose components are all zero.
						Regex regex = new Regex("rgba\\((\\d+),\\s*(\\d+),\\s*(\\d+),\\s*(0\\.\\d+)\\)");
						MatchCollection matchCollection = regex.Matches(cores[k]);
						foreach (Match current in matchCollection)
						{
							int red = int.Parse(current.Groups[1].Value);
							int green = int.Parse(current.Groups[2].Value);
							int blue = int.Parse(current.Groups[3].Value);
							decimal opacidade = decimal.Parse(current.Groups[4].Value, CultureInfo.InvariantCulture);
							int alpha = Convert.ToInt32(opacidade * 255m);
							cor = Color.FromArgb(alpha, red, green, blue);
						}
					}
					listaCores.Add(cor);
				}
				e.Palette = new DashboardPalette(listaCores);
			}
		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside a SQL string literal, e.g. "O'Brien"
		/// becomes "O''Brien"; null gives "".
		/// </summary>
		private static string TextoSql(string valor)
		{
			return (valor ?? "").Replace("'", "''");
		}

		/// <summary>
		/// Looks up the connection named nome for the current company and login. If found, ustring
		/// is the decrypted string and extr is that string plus "_" and the login. Otherwise, if
		/// the module's aplicativos row has porusuario "true", extr is "_" plus the login. In every
		/// other case both are empty.
		/// </summary>
		public Temstruser temustring(string nome)
		{
			BaseController bC = new BaseController();
			string text = "";
			string loginAtual = ContextManager.GetValue("login");
			string empresaAtual = ContextManager.GetValue("lempresa");
			Temstruser temstruser = new Temstruser();
			temstruser.extr = text;
			temstruser.ustring = "";
			DataTable dadosConexao = bC.ExecutaSQLDataTable("Select * from conexoes where nome='" + TextoSql(nome) + "' and empresa='" + TextoSql(empresaAtual) + "' and usuario='" + TextoSql(loginAtual) + "'", bC.fconexaocon(), "sqlite");
			if (dadosConexao != null && dadosConexao.Rows.Count > 0)
			{
				string stringConexao = bC.decifrar(bC.snull(dadosConexao.Rows[0]["cstring"]));
				text = stringConexao + "_" + loginAtual;
				temstruser.extr = text;
				temstruser.ustring = stringConexao;
			}
			else
			{
				string porUsuario = "";
				DataTable dadosAplicativo = bC.ExecutaSQLDataTable("Select * from aplicativos where modulo='" + TextoSql(ContextManager.GetValue("modulo")) + "'", bC.fconexaoap().ToString(), "sqlite");
				if (dadosAplicativo != null && dadosAplicativo.Rows.Count > 0)
				{
					porUsuario = snull(dadosAplicativo.Rows[0]["porusuario"]);
				}
				if (porUsuario == "true")
				{
					text = loginAtual;
					temstruser.extr = "_" + text;
					temstruser.ustring = "";
				}
			}
			return temstruser;
		}

		private void DefaultOnExcelDataSourceBeforeFill(object sender, ExcelDataSourceBeforeFillWebEventArgs args)
		{
			bool usaGoogle = false;
			try
			{
				BaseController baseController = new BaseController();
				// configEmpresa is built from the working directory and configDados from mpathr.
				// Both point to the company's config_<company>.ini.
				string configEmpresa = Directory.GetCurrentDirectory() + "/" + ContextManager.GetValue("lempresa") + "/TXTs/config_" + ContextManager.GetValue("lempresa") + ".ini";
				string clientId = baseController.decifrar(baseController.cread(configEmpresa, "google-clientid"), false, false, "");
				string clientSecret = baseController.decifrar(baseController.cread(configEmpresa, "google-clientsecret"), false, false, "");
				string redirectUri = baseController.decifrar(baseController.cread(configEmpresa, "google-urlredirect"), false, false, "");
				string empresa = ContextManager.GetValue("lempresa");
				string configDados = baseController.mpathr() + "/" + ContextManager.GetValue("lempresa") + "/TXTs/config_" + empresa + ".ini";
				// Settings are read per data source by suffix, e.g. source "Vendas" reads
				// "Vendas_datasource", "Vendas_servidor" and "Vendas_linhainicial".
				string datasource = Strings.Trim(baseController.decifrar(baseController.rread(configDados, args.DataSourceName + "_datasource", ""), false, false, ""));
				string servidor = Strings.Trim(baseController.decifrar(baseController.rread(configDados, args.DataSourceName + "_servidor", ""), false, false, ""));
				string linhaInicial = Strings.Trim(baseController.decifrar(baseController.rread(configDados, args.DataSourceName + "_linhainicial", ""), false, false, ""));
				// The context's ustring is reset first, so a value left from an earlier fill is
				// not reused.
				ContextManager.SetValue("ustring", "");
				string ustring = temustring(ContextManager.GetValue("login")).ustring;
				if (!string.IsNullOrEmpty(ustring))
				{
					ContextManager.SetValue("ustring", ustring);
				}
				// A per-user ustringWeb value replaces the configured worksheet name.
				string ustringWeb = snull(baseController.readu("ustringWeb", ContextManager.GetValue("login")));
				if (!string.IsNullOrEmpty(ustringWeb))
				{
					datasource = ustringWeb;
				}
				ExcelWorksheetSettings worksheetSettings = new ExcelWorksheetSettings(datasource);
				ExcelSourceOptions sourceOptions = new ExcelSourceOptions(worksheetSettings);
				sourceOptions.UseFirstRowAsHeader = true;
				if (servidor != "")
				{
					// servidor names a file in the company's upload folder. If that file does not
					// exist, the name is cleared.
					args.FileName = baseController.mpathr() + "/" + empresa + "/upload/" + servidor;
					if (!System.IO.File.Exists(args.FileName))
					{
						args.FileName = "";
					}
				}
				string empresaAtual = ContextManager.GetValue("lempresa");
				string loginAtual = ContextManager.GetValue("login");
				if (Information.IsNumeric(linhaInicial))
				{
					// A numeric start row gives a range from column A to the last cell of an xlsx
					// sheet, e.g. "3" gives "A3:XFD1048576".
					worksheetSettings.CellRange = "A" + linhaInicial.Trim() + ":XFD1048576";
				}
				args.SourceOptions = sourceOptions;
				string nomeDataSource = args.DataSourceName;
				string nomePlanilha = ContextManager.GetValue(loginAtual + "_" + modulo + "_" + empresaAtual + "_" + nomeDataSource + "_Filename");
				string fileId = ContextManager.GetValue(loginAtual + "_" + modulo + "_" + empresaAtual + "_" + nomeDataSource + "_FileId");
				// Without a Drive file id the local file is used. The method returns when the name
				// is empty or the file exists, and raises an error only for a non-empty name that
				// does not exist.
				if (string.IsNullOrWhiteSpace(fileId))
				{
					if (string.IsNullOrEmpty(args.FileName) || System.IO.File.Exists(args.FileName))
					{
						return;
					}
					usaGoogle = true;
					GoogleTokenService.Log("sem_fileid", empresaAtual, "datasource=" + nomeDataSource + " filename=" + args.FileName);
					throw new Exception("Google Drive: a planilha do datasource \"" + nomeDataSource + "\" não pôde ser identificada. Recarregue o dashboard ou reabra a conexão.");
				}
				// From here on, usaGoogle makes the catch blocks rethrow instead of swallowing the
				// error.
				usaGoogle = true;
				string accessToken = GoogleTokenService.GetAccessToken(empresaAtual, clientId, clientSecret, redirectUri, false);
				ContextManager.SetValue("google_access_token", accessToken);
				ContextManager.SetValue("google_refresh_token", GoogleTokenService.GetRefreshToken(empresaAtual));
				ClientAuthenticationInfo clientInfo = GoogleTokenService.BuildClientInfo(clientId, clientSecret, redirectUri, "");
				Stream stream = BaixarPlanilhaGoogle(empresaAtual, clientInfo, accessToken, fileId, clientId, clientSecret, redirectUri);
				args.Stream = stream;
				args.StreamDocumentFormat = ExcelDocumentFormat.Xlsx;
				// The downloaded stream is read as xlsx from the remembered sheet name. FileName
				// is cleared so the stream is the source that gets filled.
				args.SourceOptions = new ExcelSourceOptions(new ExcelWorksheetSettings(nomePlanilha));
				args.FileName = null;
			}
			catch (GoogleAuthException ex)
			{
				GoogleTokenService.Log("erro_before_fill", ContextManager.GetValue("lempresa") ?? "", "datasource=" + args.DataSourceName + " code=" + ex.ErrorCode + " " + ex.Message);
				// Errors raised before the Google path are only logged, so the fill goes on with
				// the settings already applied.
				if (!usaGoogle)
				{
					return;
				}
				args.FileName = null;
				throw new Exception("Google Drive: " + ex.Message, ex);
			}
			catch (Exception ex)
			{
				GoogleTokenService.Log("erro_before_fill", ContextManager.GetValue("lempresa") ?? "", "datasource=" + args.DataSourceName + " " + ex.ToString());
				if (!usaGoogle)
				{
					return;
				}
				args.FileName = null;
				throw;
			}
		}

		/// <summary>
		/// Tries the download once. If the message shows a 401, "Unauthorized" or "invalid
		/// credentials", it forces a token refresh and tries once more. Other errors, and a failure
		/// on the second try, reach the caller.
		/// </summary>
		private Stream BaixarPlanilhaGoogle(string empresa, ClientAuthenticationInfo clientInfo, string accessToken, string fileId, string clientId, string clientSecret, string redirectUri)
		{
			try
			{
				using GoogleSheetsService googleSheetsService = new GoogleSheetsService(clientInfo, accessToken);
				return googleSheetsService.GetFileStream(fileId);
			}
			catch (Exception ex)
			{
				if (!(ex.Message.Contains("401") || ex.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("invalid credentials", StringComparison.OrdinalIgnoreCase) >= 0))
				{
					throw;
				}
				GoogleTokenService.Log("retry_download", empresa, "token recusado no download: " + ex.Message);
				string tokenRenovado = GoogleTokenService.GetAccessToken(empresa, clientId, clientSecret, redirectUri, forceRefresh: true);
				using GoogleSheetsService servicoRenovado = new GoogleSheetsService(clientInfo, tokenRenovado);
				return servicoRenovado.GetFileStream(fileId);
			}
		}

		/// <summary>
		/// Any query that ValidaDados rejects in mode 1 is marked invalid and is not run.
		/// </summary>
		public void ValidateQuery(object sender, ValidateDashboardCustomSqlQueryWebEventArgs e)
		{
			if (!BaseController.ValidaDados(e.CustomSqlQuery.Sql, 1))
			{
				e.Valid = false;
			}
		}

		/// <summary>
		/// Blocks on .Result and does not return a task. It sends a refresh_token grant to the
		/// Google OAuth token endpoint, throws with the response body on a non-success status, and
		/// returns null when the reply has no access_token.
		/// </summary>
		public string RefreshAccessTokenAsync(string clientId, string clientSecret, string refreshToken)
		{
			string result;
			using FormUrlEncodedContent content = new FormUrlEncodedContent(new KeyValuePair<string, string>[4]
			{
				new KeyValuePair<string, string>("client_id", clientId),
				new KeyValuePair<string, string>("client_secret", clientSecret),
				new KeyValuePair<string, string>("refresh_token", refreshToken),
				new KeyValuePair<string, string>("grant_type", "refresh_token")
			});
			using HttpClient httpClient = new HttpClient();
			using HttpResponseMessage httpResponseMessage = httpClient.PostAsync("https://oauth2.googleapis.com/token", content).Result;
			string corpoResposta = httpResponseMessage.Content.ReadAsStringAsync().Result;
			if (!httpResponseMessage.IsSuccessStatusCode)
			{
				throw new Exception("Erro ao renovar token: " + corpoResposta);
			}
			JObject respostaJson = JObject.Parse(corpoResposta);
			result = respostaJson["access_token"]?.ToString();
			return result;
		}

		/// <summary>
		/// For connection names containing "extract_", points the connection at an offline .dat
		/// file, e.g. source "Vendas_offline" with dashboardId "12" gives
		/// dados_offline/Vendas12.dat under the session module. Errors are ignored, so the earlier
		/// parameters stay.
		/// </summary>
		public void dash_config(object sender, DashboardConfigureDataConnectionEventArgs e)
		{
			BaseController baseController = new BaseController();
			try
			{
				if (e.ConnectionName != null && e.ConnectionName.Contains("extract_"))
				{
					ExtractDataSourceConnectionParameters parametrosExtract = new ExtractDataSourceConnectionParameters(baseController.mpath("") + "/intranet/" + baseController.Session("modulo") + "/dados_offline/" + Strings.Replace(e.DataSourceName, "_offline", "", 1, -1, CompareMethod.Binary) + ContextManager.GetValue("dashboardId") + ".dat");
					e.ConnectionParameters = parametrosExtract;
					baseController.grava_log("extract", "");
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// These four helpers convert to and from UTF-8 JSON bytes using System.Text.Json with its
		/// default options.
		/// </summary>
		private byte[] SerializeProvider(CustomProvider provider)
		{
			return JsonSerializer.SerializeToUtf8Bytes<CustomProvider>(provider);
		}

		private CustomProvider DeserializeProvider(byte[] data)
		{
			return JsonSerializer.Deserialize<CustomProvider>((ReadOnlySpan<byte>)data);
		}

		private byte[] SerializeStorage(DataSourceInMemoryStorage storage)
		{
			return JsonSerializer.SerializeToUtf8Bytes<DataSourceInMemoryStorage>(storage);
		}

		private DataSourceInMemoryStorage DeserializeStorage(byte[] data)
		{
			return JsonSerializer.Deserialize<DataSourceInMemoryStorage>((ReadOnlySpan<byte>)data);
		}

		/// <summary>
		/// Compares the trimmed, lower-cased type, so " MySQL " counts as native and null does not.
		/// </summary>
		private static bool UsaProviderNativo(string tipo)
		{
			switch ((tipo ?? "").Trim().ToLowerInvariant())
			{
			case "access":
			case "sqlite":
			case "oracle":
			case "sybase":
			case "sql":
			case "db2":
			case "mysql":
			case "sap hana":
			case "firebird":
			case "postgre":
			case "json_nativo":
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// True for every non-native type and also for json_nativo, e.g. "excel" and "JSON_NATIVO"
		/// give true while "oracle" gives false.
		/// </summary>
		private static bool UsaDataSourceStorage(string tipo)
		{
			if (!UsaProviderNativo(tipo))
			{
				return true;
			}
			return string.Equals((tipo ?? "").Trim(), "json_nativo", StringComparison.OrdinalIgnoreCase);
		}
	}
}

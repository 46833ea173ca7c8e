/*
 * Renders three help pages behind a login check: a help/home page, a knowledge-base article list
 * and a version-history list. Ajuda reads display options from config.ini into ViewBag. It
 * resolves company, module and password from the query string, then the posted form, then the
 * session context, and builds the company drop-down. It also checks for an update by sending a
 * HEAD request for the setup package and comparing its Last-Modified header with the local DLL's
 * write time. BaseConhecimento and HistoricoVersoes both read the same read-only SQLite file,
 * whose path ObterCaminhoBaseConhecimento resolves, and show an error message instead of failing
 * when it cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using DevExpress.Xpo;
using DevExpress.DataAccess.ConnectionParameters;

namespace TelleNo.Architecture.Web.Controllers
{
    public class AjudaController : BaseController
    {     
        /// <summary>
        /// Used only to choose which DLL file's timestamp stands for the installed version.
        /// </summary>
        private readonly IWebHostEnvironment _env;
        public AjudaController(IWebHostEnvironment env) 
        { 
            _env = env; 
        }
        public IActionResult Ajuda()
        {
            ViewBag.ctx = ContextManager.GetValue("ctx");
			string modulo = string.Empty;
			string icon_abas="SystemImages/favicon.ico";
            string login;
            string senha="";
			string lempresa="";
            List<SelectListItem> lista = new SelectList("").ToList();

            // Cleared on every visit to this page, so later pages start without a previous module
            // selection.
            ContextManager.SetValue("primav", "");
            ContextManager.SetValue("tipomodulo", "");

			//loadingtransp
			string loadingtransp = cread(mpathr()+"\\config.ini", "loadingtransp", "", 0).Trim();
			// The config value is a percentage; it is divided as a fraction, so e.g. 50 gives 0.5.
			// A non-numeric value throws here, outside the try block.
			if(loadingtransp!=""){ViewBag.transp = int.Parse(loadingtransp)/100.0;}

			//labelbiwebtooltip
			loadingtransp = cread(mpathr()+"/config.ini", "biweb", "BI Web", 0).Trim();
			// Falls back to the default label when the key is absent from config.ini.
			ViewBag.LabelmText = loadingtransp;

			//tema aba
			loadingtransp = cread(mpathr()+"/config.ini", "tema", "", 0).Trim();
			if(loadingtransp!=""){ViewBag.tema = loadingtransp;}

			//cardcolor
			loadingtransp = cread(mpathr()+"/config.ini", "cardcolor", "", 0).Trim();
			// ColorConverter accepts named colours or hex, e.g. "#336699" yields R=51, G=102,
			// B=153. An unparseable value throws here, outside the try block.
			if(loadingtransp!="")
            {
                // Cria um ColorConverter
                System.Drawing.ColorConverter converter = new System.Drawing.ColorConverter();
                // Converte a string em um objeto System.Drawing.Color
                var color = converter.ConvertFromString(loadingtransp);

                if (color != null)
                {
                    // Converte o objeto para o tipo System.Drawing.Color
                    Color drawingColor = (Color)color;
                    // Atribui os valores RGB do Color
                    ViewBag.r = drawingColor.R;
                    ViewBag.g = drawingColor.G;
                    ViewBag.bx = drawingColor.B;
                }
            }

			// Any failure inside this block is written out through respwrite. The method then
			// carries on to the version check and still returns the view.
			try
			{
				// Query-string values take priority. Each is only replaced below while it is still
				// blank.
				StringValues stringSessionValues0 = Request.Query["lempresa"];
				lempresa = stringSessionValues0.ToString();
				StringValues stringSessionValues1 = Request.Query["modulo"];
				modulo = stringSessionValues1.ToString();
				StringValues stringSessionValues2 = Request.Query["senha"];
				senha = stringSessionValues2.ToString();
				login = ContextManager.GetValue("login") ?? string.Empty;

				if(Request.HasFormContentType && Request.Form != null && Request.Form.Count() > 0)
				{
					// Fallback order for each value is the query string, then the visible form
					// field, then the hidden "h" field, then the session context. The password
					// stops at the context.
					if(lempresa.Trim()=="" && !string.IsNullOrEmpty(Request.Form["lempresa"])){ StringValues stringSessionValues01 = Request.Form["lempresa"]; lempresa = stringSessionValues01.ToString();}
					if(lempresa.Trim()=="" && !string.IsNullOrEmpty(Request.Form["hlempresa"])){ StringValues stringSessionValues01 = Request.Form["hlempresa"]; lempresa = stringSessionValues01.ToString();}
					if(modulo==""){ StringValues stringSessionValues01 = Request.Form["modulo"]; modulo = stringSessionValues01.ToString();}
					if(modulo.Trim()==""){ StringValues stringSessionValues01 = Request.Form["hmodulo"]; modulo = stringSessionValues01.ToString();}
					if(senha.Trim()==""){ StringValues stringSessionValues01 = Request.Form["senha"]; senha = stringSessionValues01.ToString();}
					if(senha.Trim()==""){ senha = ContextManager.GetValue("senha") ?? string.Empty;}
				}
				// A company received in this request is stored in the context, so later requests
				// without it reuse the same company.
				if(lempresa.Trim()==""){ lempresa = ContextManager.GetValue("lempresa") ?? string.Empty;	}
				else { ContextManager.SetValue("lempresa", lempresa); }
				if(modulo==""){ modulo = ContextManager.GetValue("modulo") ?? string.Empty; }
				if(login.Trim()==""){ login = ContextManager.GetValue("login") ?? string.Empty; }

				// With no login anywhere, the user is sent to the exit page before any company
				// data is built.
				if(string.IsNullOrEmpty(login))
				{
					return RedirectToAction("modulos_sair", "modulos_sair");				
				}

                icon_abas = cread(mpathr()+"/config.ini", "icon_abas", "SystemImages/favicon.ico", 0).Trim();

                // The placeholder is inserted first so it stays at the top, above the sorted
                // companies.
                lista.Insert(0, new SelectListItem { Value = "Selecione uma empresa", Text = "Selecione uma empresa" });

			   	// A "./"-prefixed value becomes app-relative, e.g. "./img/u.png" becomes
			   	// "~/img/u.png". If that file does not exist, the default user image is used
			   	// instead.
			   	string path1 = readu("logo", login).Replace("./", "~/");

		        if (ArquivoDoSiteExiste(path1))
                {   
				    ViewBag.imgUsuarioImageUrl = path1;
				    ViewBag.imgUsuarioWidth = 45;
				    ViewBag.imgUsuarioHeight = 45;
                }
                else
                {    
                    ViewBag.imgUsuarioImageUrl = "/SystemImages/UsuarioLogado.png";
                    ViewBag.imgUsuarioWidth = 45;
                    ViewBag.imgUsuarioHeight = 45;
                }

				string path = mpath("");

				string amigavel = readu("amigavel", login);
                ViewBag.Lblusuariotooltip = amigavel;
				// The full name stays in the tooltip, and only the label text is shortened. For
				// example, "Administrador Geral" (19 characters) becomes "Administrador G...".
				if(amigavel.Length > 15) { amigavel = amigavel.Substring(0, 15) + "..." ; }

				// VB's Strings.Trim returns an empty string for null, so an unset label is filled
				// with the login.
				if (Microsoft.VisualBasic.Strings.Trim((string)(ViewBag.lblusuarioText)) == "")
				{
					ViewBag.lblusuarioText = ContextManager.GetValue("login");
				}

				string empresas = reademps();
			    // The list is narrowed to the current company alone unless the empresas flag is
			    // "sim", multi is "true", or the login is adm or master.
			    if (ContextManager.GetValue("lempresa") != "" && ContextManager.GetValue("empresas") != "sim" && ContextManager.GetValue("multi") != "true" && ContextManager.GetValue("login") != "adm" && ContextManager.GetValue("login") != "master") //se for multi=false o logins é renovado somente um
				{
					empresas = ContextManager.GetValue("lempresa") ?? string.Empty;
				}

				// Entries are sorted before trimming, so an entry with a leading space sorts ahead
				// of the others. Blank entries are skipped, e.g. "B,,A" gives the items A and B.
				string[] ddl = empresas.Split(",");
				Array.Sort(ddl);
                for (int i = 0; i < ddl.Length; i++)
                {
					if(!string.IsNullOrEmpty(ddl[i].Trim()))
				    {
						lista.Insert(lista.Count(), new SelectListItem { Value = ddl[i].Trim(), Text = ddl[i].Trim() });
					}
                }
				ViewBag.ddlNomeEmpresa = new SelectList(lista, "Value", "Text");

            }
			catch(Exception ex)
			{
				respwrite("Erro ao abrir: " + ex.Message, false);
			}

			// The package URL picked for the running OS is the one probed by the HEAD request
			// below. The osType suffix is appended to every version label.
			var versaoRoot = $"http://portal.fenravel.example/Setup";
			var urlAtualiza=versaoRoot+"/FenraVel Setup WebIA.zip";
			string osType = " Versão IA ";
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
                 urlAtualiza=versaoRoot+"/BIWebIALinux.zip";
                osType+="- Linux "+GetLinuxVersion();
            }
			else
			{
				urlAtualiza=versaoRoot+"/FenraVel Setup Web IA.zip";
                osType+="- Windows "+GetOSVersion();
			}
			var fileDll = new FileInfo(mpathr()+"/" + "BIWebIA.dll");
			if (_env.IsDevelopment())
    		{
        		// Apenas em desenvolvimento, outra pasta está em depuração
        		fileDll = new FileInfo(mpathr()+@"/bin/Debug/net8.0/BIWebIA.dll");
    		}


			string lang="pt-BR";
			// Despite its name, this is a culture, used to format dates in pt-BR style.
			System.Globalization.CultureInfo timeZoneInfo = new System.Globalization.CultureInfo(lang);

			ViewBag.iatualizar="";

			try
			{
			    using (var handler = new HttpClientHandler())
			    {
					// Redirects are followed, so the Last-Modified header read below comes from
					// the final response.
					handler.AllowAutoRedirect = true;
					using (var client = new HttpClient(handler))
					{   
						client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
						using (var request = new HttpRequestMessage(HttpMethod.Head, urlAtualiza))
						using (var response = client.Send(request))
						{
							string dataRemotad="";
							DateTime? lastModified = null;
							// Only a 200 response supplies a remote date. Any other status leaves
							// lastModified null and shows just the current version.
							if ((int)response.StatusCode == 200)
							{
								lastModified = response.Content.Headers.LastModified?.LocalDateTime;
								dataRemotad= lastModified?.ToString(timeZoneInfo)??"";
							}
											
							if (lastModified != null)
							{
								ViewBag.LabelatualText = "Versão atual: " + fileDll.LastWriteTime.ToString("dd/MM/yyyy HH:mm", timeZoneInfo) + osType;

								// Both sides are compared in UTC. If the local DLL is older, a
								// newer version is announced.
								DateTime _d = fileDll.LastWriteTimeUtc;
								DateTime _d1 = lastModified.Value.ToUniversalTime() ;
								if (_d < _d1)
								{
									if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
									{
										// The automatic-update flag is raised only off Windows. On
										// Windows only the availability text is shown.
										ViewBag.iatualizar="sim";
									}
									ViewBag.LabelverText = "Versão disponivel no site mais recente: " + dataRemotad;
								}
								else
								{
									// When up to date, the current-version label is cleared and
									// the single "ATUALIZADA" message carries the local date and
									// OS instead.
									ViewBag.LabelatualText="";
									ViewBag.LabelverText = "Sua versão já está ATUALIZADA: " + fileDll.LastWriteTime.ToString("dd/MM/yyyy HH:mm", timeZoneInfo) + osType;
								}
							}
							else {
								ViewBag.LabelatualText = "Versão atual: " + fileDll.LastWriteTime.ToString("dd/MM/yyyy HH:mm", timeZoneInfo)+ osType;
							}

							// This runs only when the HEAD request completes without an exception.
							// It hides the configuration and company menus for users other than
							// adm or master when multi is not "True".
							if (Session("login") != "adm" &&  Session("login") != "master" && Session("multi")!= "True") //master e adm usam sempre a configuração MESTRE
							{
								ViewBag.mconfiguracoesVisible = false;
								ViewBag.mempresasVisible = false;
							}
						}
					}
			    }
			}
			catch (Exception ex1)
			{
				// On a network or request failure, only the local version date is shown.
				ViewBag.LabelatualText = "Versão atual: " + fileDll.LastWriteTime.ToString("dd/MM/yyyy HH:mm", timeZoneInfo)+ osType;
			}

            return View();
        }

        public async Task<IActionResult> BaseConhecimento()
        {
            ViewBag.ctx = ContextManager.GetValue("ctx");

            string login = Session("login");

            // A blank or whitespace login redirects to the exit page before the database is
            // touched.
            if (string.IsNullOrWhiteSpace(login))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            List<BaseConhecimentoAjudaArtigo> artigos = new();
            string caminhoBase = ObterCaminhoBaseConhecimento();

            try
            {
                // Thrown as FileNotFoundException so the catch shows this exact message. Any other
                // exception gets a generic message.
                if (!System.IO.File.Exists(caminhoBase))
                {
                    throw new FileNotFoundException("A Base de Conhecimento ainda não está disponível.");
                }

                // Opened read-only, so these pages cannot write to the database the path points
                // at.
                var connectionBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = caminhoBase,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Shared
                };

                await using SqliteConnection connection = new(connectionBuilder.ToString());
                await connection.OpenAsync();

                await using SqliteCommand command = connection.CreateCommand();
                // Only active articles are listed, ordered by subject and then title without case,
                // and capped at 300 rows.
                command.CommandText = @"
SELECT Id, Titulo, Assunto, Conteudo, AtualizadoEmUtc
FROM BaseConhecimentoArtigos
WHERE Ativo = 1
ORDER BY Assunto COLLATE NOCASE, Titulo COLLATE NOCASE
LIMIT 300";

                await using SqliteDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    artigos.Add(new BaseConhecimentoAjudaArtigo
                    {
                        Id = reader.GetString(0),
                        Titulo = reader.GetString(1),
                        Assunto = reader.GetString(2),
                        Conteudo = reader.GetString(3),
                        AtualizadoEmUtc = DateTime.TryParse(reader.GetString(4), out var data) ? data : null
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows read before an error stay in the list, and the view is still returned with
                // them plus the error text.
                ViewBag.BaseConhecimentoErro = ex is FileNotFoundException
                    ? ex.Message
                    : "Não foi possível consultar a Base de Conhecimento agora.";
                grava_log("Base de Conhecimento - consulta", ex.Message, caminhoBase, 1);
            }

            return View(artigos);
        }

        public async Task<IActionResult> HistoricoVersoes()
        {
            ViewBag.ctx = ContextManager.GetValue("ctx");
            if (string.IsNullOrWhiteSpace(Session("login")))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            List<HistoricoVersaoAjudaItem> entradas = new();
            string caminhoBase = ObterCaminhoBaseConhecimento();

            try
            {
                if (!System.IO.File.Exists(caminhoBase))
                {
                    throw new FileNotFoundException("O Histórico de Versões ainda não está disponível.");
                }

                var connectionBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = caminhoBase,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Shared
                };

                await using SqliteConnection connection = new(connectionBuilder.ToString());
                await connection.OpenAsync();

                await using SqliteCommand command = connection.CreateCommand();
                // Newest entries come first, with Id breaking ties on equal timestamps, capped at
                // 500 rows.
                command.CommandText = @"
SELECT Id, Categoria, Texto, DataHoraUtc
FROM HistoricoVersoes
WHERE Ativo = 1
ORDER BY DataHoraUtc DESC, Id DESC
LIMIT 500";

                await using SqliteDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    entradas.Add(new HistoricoVersaoAjudaItem
                    {
                        Id = reader.GetString(0),
                        Categoria = reader.GetString(1),
                        Texto = reader.GetString(2),
                        DataHoraUtc = DateTime.TryParse(reader.GetString(3), out var data) ? data : null
                    });
                }
            }
            catch (Exception ex)
            {
                ViewBag.HistoricoVersoesErro = ex is FileNotFoundException
                    ? ex.Message
                    : "Não foi possível consultar o Histórico de Versões agora.";
                // The resolved path is logged with the error, which shows which database file was
                // tried.
                grava_log("Histórico de Versões - consulta", ex.Message, caminhoBase, 1);
            }

            return View(entradas);
        }

        private string ObterCaminhoBaseConhecimento()
        {
            // A configured path wins. A relative value is resolved against mpathr(), e.g.
            // "dados/x.db" becomes the full path of mpathr()/dados/x.db.
            string caminho = snull(cread(mpathr() + "/config.ini", "contratosRecorrentesDb", "", 0), "");
            if (!string.IsNullOrWhiteSpace(caminho))
            {
                return Path.IsPathRooted(caminho) ? caminho : Path.GetFullPath(Path.Combine(mpathr(), caminho));
            }

            DirectoryInfo diretorio = new(Path.GetFullPath(mpathr()));
            // Probes the base directory and up to five ancestors. For mpathr()=/app/site it checks
            // /app/site, /app and then /, and stops early when Parent becomes null.
            for (int tentativa = 0; diretorio is not null && tentativa < 6; tentativa++, diretorio = diretorio.Parent)
            {
                string candidato = Path.Combine(
                    diretorio.FullName,
                    "ContratosRecorrentes",
                    "App_Data",
                    "contratos-recorrentes.db");

                if (System.IO.File.Exists(candidato))
                {
                    return candidato;
                }
            }

            // The path returned when nothing is found may not exist. Callers then report it as
            // unavailable through their FileNotFoundException.
            return Path.GetFullPath(Path.Combine(
                mpathr(),
                "..",
                "ContratosRecorrentes",
                "src",
                "ContratosRecorrentes.Web",
                "App_Data",
                "contratos-recorrentes.db"));
        }

        /// <summary>
        /// Combines the OS description with Environment's version number and returns "Not Windows"
        /// on other platforms.
        /// </summary>
        public static string GetOSVersion()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string osVersion = Environment.OSVersion.Version.ToString();
                string osDescription = RuntimeInformation.OSDescription;
                return $"Windows ({osDescription}) - Version: {osVersion}";
            }
            else
            {
                return "Not Windows";
            }
        }

        public static string GetLinuxVersion()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return "Not Linux";

            try
            {
                // Returns the text between the first and second '=' of the PRETTY_NAME line,
                // without its quotes. Read errors are returned as text rather than thrown.
                string[] lines = System.IO.File.ReadAllLines("/etc/os-release");
                foreach (var line in lines)
                {
                    if (line.StartsWith("PRETTY_NAME="))
                    {
                        // Exemplo: PRETTY_NAME="Ubuntu 22.04.5 LTS"
                        return line.Split('=')[1].Trim('"');
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }

            // Reached when the file has no PRETTY_NAME line.
            return "Unknown Linux Version";
        }
    }

    /// <summary>
    /// One active article of the knowledge base (BaseConhecimentoArtigos), as the BaseConhecimento
    /// view shows it.
    /// </summary>
    public class BaseConhecimentoAjudaArtigo
    {
        public string Id { get; set; }
        public string Titulo { get; set; }
        public string Assunto { get; set; }
        public string Conteudo { get; set; }
        /// <summary>
        /// Null when the stored text cannot be parsed as a date.
        /// </summary>
        public DateTime? AtualizadoEmUtc { get; set; }
    }

    /// <summary>
    /// One entry of the version history (HistoricoVersoes table), as the HistoricoVersoes view
    /// shows it.
    /// </summary>
    public class HistoricoVersaoAjudaItem
    {
        public string Id { get; set; }
        public string Categoria { get; set; }
        public string Texto { get; set; }
        /// <summary>
        /// Null when the stored text cannot be parsed as a date.
        /// </summary>
        public DateTime? DataHoraUtc { get; set; }
    }
}

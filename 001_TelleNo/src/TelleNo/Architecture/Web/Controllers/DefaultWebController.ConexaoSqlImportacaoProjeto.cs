/*
 * Supplies a Dashboard Web controller with three things: connection resolution for dashboard data
 * sources, import of exported projects, and quick creation of single-item dashboards. When a data
 * source asks for a connection, SQLDataSource_ConfigureDataConnection reads the named row from the
 * company's conexoes table. It then takes a connection string from the session, the company, the
 * row itself or an ini file, and builds typed provider parameters only when no string was found.
 * Importar saves an uploaded ZIP to the temp folder and takes the project name from a
 * mybi-export.json manifest or from the file name. It extracts the ZIP into the company's intranet
 * folder, registers the project in aplicativos, and answers with its dashboards, data sources and
 * styles. The remaining helpers list administrator users and turn JSON text into DataTables.
 */
using System;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Collections.Generic;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardCommon;
using System.IO;
using System.Text.RegularExpressions;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.Utils;
using DevExpress.DataAccess.Sql;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using DevExpress.DataAccess;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        //------------------ procedimento de configuração e criação de uma nova conexão de dasboard, antes de efetuar o acesso a datasource do dasboard -------------
        public void SQLDataSource_ConfigureDataConnection(object sender, ConfigureDataConnectionEventArgs e)
        {
            // The sender must be a SqlDataSource-derived DashboardSqlDataSource, because its
            // connection string is read next; any other sender leaves ds null and the cast chain
            // below throws.
            DashboardSqlDataSource ds = sender as DashboardSqlDataSource;
            string lpath = "";
            string lempresa = "";
            string modulo = "";
            string fsestring = "";
            string tfsestring="";
            string empstring = "";
            string emptipostring = "";
            string ustring = "";
            string tustring = "";
            String[] lstring;
            // A pipe-separated connection string carries the context itself: piece 0 is the path,
            // 1 the company, 2 the module, then the module string and type, the company string and
            // type, and the user string and type. For example, "p|c|m|a|b|c2|d|u|t" fills all nine
            // values.
            lstring = Strings.Split(((DataConnectionBase)((SqlDataSource)ds).Connection).ConnectionString, "|", -1, Microsoft.VisualBasic.CompareMethod.Binary);
            // Any string containing a pipe must have at least nine pieces, since indexes 0 to 8
            // are read without a length check.
            if (lstring.Length > 1)
            {
                lpath = lstring[0];
                lempresa = lstring[1];
                modulo = lstring[2];
                fsestring = lstring[3];
                tfsestring = lstring[4];
                empstring = lstring[5];
                emptipostring = lstring[6];
                ustring = lstring[7];
                tustring = lstring[8];
            }
            else
            {
                // Without pipes, the same nine values come from the program folder, the context's
                // company and the current session.
                lpath = mpathr();
                lempresa = ContextManager.GetValue("lempresa");
                modulo = Session("login");
                fsestring = Session("uustring");
                tfsestring = Session("ttustring");
                empstring = Session("empstring");
                emptipostring = Session("emptipostring");
                ustring = Session("ustring");
                tustring = Session("tustring");
            }
            String mquery = "";
            // The trimmed name the dashboard gives its connection is the key looked up in
            // conexoes.
            string nconstring = Strings.Trim(e.ConnectionName);

            // The row is matched on company and name in the sqlite database from fconexaocon().
            // When no row matches, the method returns without setting e.ConnectionParameters.
            DataTable dtconexao = ExecutaSQLDataTable("Select * from conexoes where empresa='" + EscaparSql(lempresa) + "' and nome='" + EscaparSql(nconstring) + "'", fconexaocon(), "sqlite");
            if ((dtconexao is object && dtconexao.Rows.Count > 0))
            {
                // Only the first matching row is used; its columns seed the typed parameters built
                // further down.
                string ltipoc, ldatasource, lservidor, llogin, lsenha, lcstring = "";  
                ltipoc = snull(dtconexao.Rows[0]["tipo"], "");
                ldatasource = snull(dtconexao.Rows[0]["datasource"], "");
                lservidor = snull(dtconexao.Rows[0]["servidor"], "");
                llogin = snull(dtconexao.Rows[0]["login"], "");
                lsenha = snull(dtconexao.Rows[0]["senha"], "");
                lcstring = snull(dtconexao.Rows[0]["cstring"], "");
                //--------------------obter configuração pela conexao ou base de dados na conexão com a string, depois dos modulos ---------
                if (!string.IsNullOrEmpty(lcstring))
                {
                    // A stored cstring is decoded by decifrar, its CR and LF characters become
                    // spaces, and the #senha# token is replaced by the row's senha column as
                    // stored.
                    lcstring =decifrar(lcstring,false,false,"");
                    lcstring = Strings.Replace(lcstring, "\r", " ", 1, -1, CompareMethod.Binary);
                    lcstring = Strings.Replace(lcstring, "\n", " ", 1, -1, CompareMethod.Binary);
                    lcstring = Strings.Replace(lcstring, "#senha#", lsenha, 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
                }
                // The module string and type override the user string and type only when both are
                // present; `&` evaluates both tests without short-circuiting.
                if (!(string.IsNullOrEmpty(fsestring)) & !(string.IsNullOrEmpty(tfsestring)))
                {
                    ustring = fsestring;
                    tustring = tfsestring;
                }
                // The adm and master modules clear the user string, so their connections fall
                // through to the company string, the row's cstring or the ini file.
                if (modulo=="adm" | modulo=="master")
                {
                    ustring = "";
                    tustring = "";
                }
                // A non-blank user string brings its own type, replacing the row's tipo column for
                // the typed fallback.
                if (!(string.IsNullOrEmpty(Strings.Trim(ustring))))
                {
                    ltipoc = tustring;
                }
                // The company string and its type are used only when no user or module string is
                // left.
                if ((string.IsNullOrEmpty(Strings.Trim(ustring)) & !(string.IsNullOrEmpty(Strings.Trim(empstring)))))
                {
                    ustring = empstring;
                    ltipoc = emptipostring;
                }
                //--------primeiro obter pela conexao dentro do modulo --------
                if ((string.IsNullOrEmpty(Strings.Trim(ustring)) & !(string.IsNullOrEmpty(Strings.Trim(lcstring)))))
                {
                    // The row's already decoded cstring is used only when none of the session or
                    // company strings applied.
                    ustring = lcstring;
                }
                //----segundo obter pela conexao dentro do usuario ------------
                if (string.IsNullOrEmpty(ustring))
                {
                    // The ini file is read from <path>/TXTs/config_<company>_<module>.ini, and
                    // string1 stays null when that file does not exist.
                    string[] string1;
                    string1 = null;
                    if (System.IO.File.Exists(lpath + "/TXTs/config_" + lempresa + "_" + modulo + ".ini"))
                        string1 = System.IO.File.ReadAllLines(lpath + "/TXTs/config_" + lempresa + "_" + modulo + ".ini");
                    // The keys are the connection name with the suffixes _cstring and _tipo, for
                    // example "vendas_cstring" and "vendas_tipo".
                    ustring = acha(string1, nconstring + "_cstring");
                    tustring = acha(string1, nconstring + "_tipo");
                }
                //--------------------fim da obtenção pelo ini  
                if (!string.IsNullOrEmpty(ustring))
                {
                    // Whichever string was chosen goes through decifrar, has its line breaks
                    // turned into spaces, and has #senha# replaced by the decoded value of
                    // "<module>_usenhawebstring" in the modulos.ini file under the path.
                    ustring = decifrar(ustring,false,false,"");
                    ustring = Strings.Replace(ustring, "\r", " ", 1, -1, CompareMethod.Binary);
                    ustring = Strings.Replace(ustring, "\n", " ", 1, -1, CompareMethod.Binary);
                    ustring = Strings.Replace(ustring, "#senha#", decifrar(read(lpath + "/modulos.ini", modulo + "_usenhawebstring", null, lempresa),false,false,""), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);

                }
                // Any custom string wins: the typed provider parameters below are built only when
                // every source above left ustring empty.
                if (!(string.IsNullOrEmpty(ustring)))
                {
                    mquery = ustring;
                    // The custom-string parameters hand the whole text to the data access layer
                    // unparsed, so the text must be a complete provider connection string.
                    CustomStringConnectionParameters cs = new CustomStringConnectionParameters(ustring);
                    e.ConnectionParameters = cs;
                }
                else
                {
                    DataConnectionParametersBase cs = null;
                    if (!string.IsNullOrEmpty(ltipoc))
                    {
                        // The type is compared trimmed and lowercased, so " SQL" selects the sql
                        // case.
                        string switchon = (Strings.Trim(Strings.LCase(ltipoc))??"");
                        // An unrecognised or empty type leaves cs null, and a null is then
                        // assigned to e.ConnectionParameters.
                        switch (switchon)
                        {
                            case "sqlite":
                                // For sqlite, the servidor column holds the database file path;
                                // datasource, login and senha are not used.
                                SQLiteConnectionParameters cs1 = new SQLiteConnectionParameters();
                                cs1.FileName= lservidor;
                                cs = cs1;
                                break;
                            case "sql":
                                // For sql, servidor is the server, datasource is the database, and
                                // the server certificate is trusted.
                                var cs2 = new MsSqlConnectionParameters()
                                    {
                                        TrustServerCertificate = DefaultBoolean.True
                                     };
                                cs2.ServerName = lservidor;
                                cs2.DatabaseName = ldatasource;
                                cs2.UserName = llogin;
                                cs2.Password = lsenha;
                                cs = cs2;
                                break;
                            case "mysql":
                                string lporta = "";
                                // For mysql, servidor may carry ":port"; InStr and Mid count from
                                // 1, so "db:3307" splits into server "db" and port 3307.
                                var p = Strings.InStr(lservidor, ":");
                                if ((p > 0))
                                {
                                    lporta = Strings.Mid(lservidor, p + 1);
                                    lservidor = Strings.Mid(lservidor, 1, p - 1);
                                }
                                // A port that is not an integer, such as "db:x", makes int.Parse
                                // throw, and the exception leaves this handler.
                                if (!string.IsNullOrEmpty(Strings.Trim((lporta ?? ""))))
                                {
                                    var cs3 = new MySqlConnectionParameters();
                                    cs3.ServerName=lservidor;
                                    cs3.PortNumber=int.Parse(lporta);
                                    cs3.DatabaseName=ldatasource;
                                    cs3.UserName=llogin;
                                    cs3.Password=lsenha;
                                    // MySqlConnectionOptions.DisableSsl decides from the same row
                                    // whether SSL is turned off or left at the provider default.
                                    cs3.SslMode = MySqlConnectionOptions.DisableSsl(dtconexao.Rows[0]) ? DevExpress.DataAccess.ConnectionParameters.MySqlSslMode.None : DevExpress.DataAccess.ConnectionParameters.MySqlSslMode.Default;
                                    cs = cs3;
                                }
                                else
                                {
                                    // Without a port, the provider's default port applies.
                                    var cs3 = new MySqlConnectionParameters();
                                    cs3.ServerName = lservidor;
                                    cs3.DatabaseName = ldatasource;
                                    cs3.UserName = llogin;
                                    cs3.Password = lsenha;
                                    cs3.SslMode = MySqlConnectionOptions.DisableSsl(dtconexao.Rows[0]) ? DevExpress.DataAccess.ConnectionParameters.MySqlSslMode.None : DevExpress.DataAccess.ConnectionParameters.MySqlSslMode.Default;
                                    cs = cs3;
                                }
                                break;
                            case "oracle":
                                // Oracle uses the ODAC provider with servidor as the server name;
                                // the datasource column takes no part here.
                                var cs4 = new OracleConnectionParameters()
                                {
                                    ProviderType= OracleProviderType.ODAC,
                                    ServerName=lservidor,
                                    UserName=llogin,
                                    Password=lsenha
                                };
                                cs = cs4;

                                break;
                            case "firebird":
                                string porta = "";
                                // Firebird splits servidor on the first colon as mysql does;
                                // "fb:3050" gives server "fb" and port 3050.
                                var p3 = Strings.InStr(lservidor, ":");
                                if ((p3 > 0))
                                {
                                    porta = Strings.Mid(lservidor, p3 + 1);
                                    lservidor = Strings.Mid(lservidor, 1, p3 - 1);
                                }
                                if (string.IsNullOrEmpty(porta))
                                {
                                    var cs5 = new FireBirdConnectionParameters()
                                    {
                                        ServerName = lservidor,
                                        DatabaseName = ldatasource,
                                        UserName = llogin,
                                        Password = lsenha
                                    };
                                    cs = cs5;

                                }
                                else
                                {
                                    var cs5 = new FireBirdConnectionParameters()
                                    {
                                        ServerName = lservidor,
                                        DatabaseName = ldatasource,
                                        UserName = llogin,
                                        Password = lsenha,
                                        PortNumber= int.Parse(porta)
                                    };
                                    cs = cs5;
                                }
                                break;
                            case "postgre":
                                string lporta1 = "";
                                var p4 = Strings.InStr(lservidor, ":");
                                // For postgre, the port is set only when servidor has a colon;
                                // otherwise the provider default is kept.
                                if ((p4 > 0))
                                {
                                    lporta1 = Strings.Mid(lservidor, p4 + 1);
                                    lservidor = Strings.Mid(lservidor, 1, p4 - 1);
                                    var cs6 = new PostgreSqlConnectionParameters()
                                    {
                                        ServerName = lservidor,
                                        PortNumber = int.Parse(lporta1),
                                        DatabaseName = ldatasource,
                                        UserName = llogin,
                                        Password = lsenha
                                    };
                                    cs = cs6;
                                }
                                else
                                {
                                    var cs6 = new PostgreSqlConnectionParameters()
                                    {
                                        ServerName = lservidor,
                                        DatabaseName = ldatasource,
                                        UserName = llogin,
                                        Password = lsenha
                                    };
                                    cs = cs6;

                                }
                                break;
                            case "sybase":
                                string phost = "";
                                // For sybase, the part after the first slash is the host name:
                                // "srv/box" gives server "srv" and Hostname "box", and without a
                                // slash Hostname stays empty.
                                int psla = Strings.InStr(lservidor, "/");
                                if (psla > 0)
                                {
                                    phost = Strings.Mid(lservidor, psla + 1);
                                    lservidor =  Strings.Mid(lservidor, 1, psla - 1);
                                }

                                var cs8 = new AsaConnectionParameters()
                                {
                                    ServerName = lservidor,
                                    UserName = llogin,
                                    Password = lsenha,
                                    DatabaseName = ldatasource,
                                    Hostname = phost,
                                };
                                cs = cs8;
                                break;
                        }
                    }
                    // This assignment runs even when cs is still null after an unknown type.
                    e.ConnectionParameters = cs;
                    }
            }

        }


        protected virtual string ResolveFileName(string dashboardID)
        {
            // Builds the dashboard file path from the session's pathd: the id "vendas" becomes
            // "<pathd>/vendas.xml". The method is virtual, so subclasses can point elsewhere.
            return Session("pathd")+"/"+dashboardID+".xml";
        }

        private static string LerProjetoManifestoExportacao(string caminhoZip)
        {
            // Opens the archive read-only and disposes it before returning, so the caller can
            // delete the file afterwards.
            using (ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(caminhoZip))
            {
                // Only a root-level mybi-export.json matches, compared case-insensitively with
                // backslashes read as slashes; "pasta/mybi-export.json" is not accepted.
                ZipArchiveEntry exportJsonEntry = zip.Entries
                    .FirstOrDefault(x => string.Equals(
                        x.FullName.Replace('\\', '/'),
                        "mybi-export.json",
                        StringComparison.OrdinalIgnoreCase));

                // An empty result tells Importar to fall back to the file name.
                if (exportJsonEntry == null)
                    return "";

                using (StreamReader leitor = new StreamReader(exportJsonEntry.Open(), System.Text.Encoding.UTF8))
                {
                    // Malformed JSON makes JObject.Parse throw, and Importar's catch turns that
                    // into a failure answer.
                    JObject json = JObject.Parse(leitor.ReadToEnd());
                    // A missing or null projeto property is normalized to "".
                    return NormalizarNomeProjetoImportacao(json.Value<string>("projeto"));
                }
            }
        }

        private static string InferirProjetoPeloNomeArquivo(string nomeArquivo)
        {
            // Directories and the extension are dropped first, so "C:\x\Exportado_Vendas_....zip"
            // is matched on its bare name.
            string nomeBase = Path.GetFileNameWithoutExtension(Path.GetFileName(nomeArquivo ?? "")).Trim();
            // The name must be "Exportado_<project>_" followed by six dash-separated digit groups
            // of 4-2-2-2-2-2 digits, optionally ending in " (n)" as a copy suffix. Because the
            // stamp is anchored at the end, a project such as "A_B" survives intact.
            Match match = Regex.Match(nomeBase, @"^Exportado_(.+)_\d{4}-\d{2}-\d{2}-\d{2}-\d{2}-\d{2}(?: \(\d+\))?$", RegexOptions.IgnoreCase);
            // A name that does not follow the pattern is used whole, so "Vendas.zip" gives
            // "Vendas".
            string projeto = match.Success ? match.Groups[1].Value : nomeBase;
            return NormalizarNomeProjetoImportacao(projeto);
        }

        private static string NormalizarNomeProjetoImportacao(string nome)
        {
            // Surrounding spaces are trimmed, and empty, "." and ".." are rejected because each
            // would point at the intranet folder or its parent.
            string valor = (nome ?? "").Trim();
            if (valor.Length == 0 || valor == "." || valor == "..")
                return "";

            // A value with any directory part is rejected: GetFileName("a/b") is "b", which
            // differs from "a/b".
            if (!string.Equals(Path.GetFileName(valor), valor, StringComparison.Ordinal))
                return "";

            // The set of invalid file name characters comes from the running platform.
            if (valor.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "";

            return valor;
        }

        private bool ProjetoDashboardWebExiste(string projeto, string empresa)
        {
            // Blank inputs answer false without opening the database.
            if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(empresa))
                return false;

            // The query runs against the applications database from fconexaoap(), using bound
            // parameters.
            using (SQLiteConnection conexao = new SQLiteConnection(fconexaoap()))
            {
                conexao.Open();
                using (SQLiteCommand comando = conexao.CreateCommand())
                {
                    comando.CommandText = @"SELECT 1 FROM aplicativos
			WHERE modulo = @projeto AND empresa = @empresa
			LIMIT 1";
                    comando.Parameters.AddWithValue("@projeto", projeto);
                    comando.Parameters.AddWithValue("@empresa", empresa);

                    // ExecuteScalar returns null when no row matches, so any found row means the
                    // project is already registered for that company.
                    return comando.ExecuteScalar() != null;
                }
            }
        }
        [HttpPost]
        public async Task<IActionResult> Importar()
        {
            try
            {
                // Only uploaded files are looked at; other form fields are ignored.
                var files = Request.Form.Files;
                if (files.Count == 0)
                {
                    return Json(new { success = false, message = "Nenhum arquivo enviado." });
                }

                // Validar se tem arquivo ZIP (caso de exportação de projeto)
                var arquivoZip = files.FirstOrDefault(f => f.FileName.ToLowerInvariant().EndsWith(".zip"));

                // The first file whose name ends in .zip, in any case, is the one imported; other
                // files are ignored.
                if (arquivoZip == null)
                {
                    return Json(new { success = false, message = "Arquivo ZIP não encontrado." });
                }

                // Ler o projeto do ZIP
                string inputZipPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(arquivoZip.FileName));
                // The ZIP is saved in the temp folder under the client's file name with its
                // directories stripped; FileMode.Create overwrites a temp file of the same name.
                using (var stream = new FileStream(inputZipPath, FileMode.Create))
                {
                    await arquivoZip.CopyToAsync(stream);
                }

                // The manifest is tried first, and the file-name pattern only when the manifest
                // gives no usable name.
                string projeto = LerProjetoManifestoExportacao(inputZipPath);

                // Tentar inferir do nome do arquivo se não achou no manifesto
                if (string.IsNullOrWhiteSpace(projeto))
                {
                    projeto = InferirProjetoPeloNomeArquivo(arquivoZip.FileName);
                }

                if (string.IsNullOrWhiteSpace(projeto))
                {
                    // The failure is written to the log through grava_log before the answer is
                    // returned.
                    MessagesService.LerMensagens_VModal("BI Web - Importar Projeto", "Não foi possível identificar o projeto da exportação.", fixedPath);
                    return Json(new { 
                        success = false, 
                        message = "Não foi possível identificar o projeto da exportação." 
                    });
                }
                // The project is stored in context before extraction, so it stays set even if a
                // later step throws.
                ContextManager.SetValue("projeto", projeto);

                // Extrair diretamente para a pasta dos projetos
                string projetoFisico = System.IO.Path.Combine(mpathr() + $"/{Session("lempresa")}/intranet", GetProjetoPath(projeto));
                // GetProjetoPath normalizes the name again and throws on an invalid one;
                // CreateDirectory does nothing when the folder exists.
                System.IO.Directory.CreateDirectory(projetoFisico);

                // ExtractToDirectory throws when an entry's file already exists in the folder, so
                // re-importing into a filled folder ends in the catch. The temp ZIP is deleted
                // only after a successful extraction.
                System.IO.Compression.ZipFile.ExtractToDirectory(inputZipPath, projetoFisico);
                System.IO.File.Delete(inputZipPath);

                // Cadastrar o projeto na tabela aplicativos
                string idAplicativo = projeto.ToLower();
                // adm and the fixed title and description reach only the log line written by
                // CadastrarProjeto.
                string adm = "false";
                // Registration is skipped when the company already has a project with this name.
                CadastrarProjeto(idAplicativo, projeto, "Titulo_Sistema", "Descricao_Sistema", adm);

                // Obter a lista de dashboards (arquivos .xml)
                var listaDashboards = new List<object>();
                string pathDashboards = System.IO.Path.Combine(projetoFisico, "DashboardWeb");
                // Dashboards are the .xml files in the extracted DashboardWeb folder; a project
                // without that folder answers with an empty list.
                if (System.IO.Directory.Exists(pathDashboards))
                {
                    var arquivosXml = System.IO.Directory.GetFiles(pathDashboards, "*.xml");
                    foreach (var arq in arquivosXml)
                    {
                        // The first run of digits in the file name is the dashboard code:
                        // "dashboard12.xml" gives 12. A name without digits gives "", which makes
                        // Convert.ToInt32 throw and fails the whole import.
                        int codDashboard = Convert.ToInt32(extrai(System.IO.Path.GetFileName(arq), "", 1));
                        // The path passed to readd omits DashboardWeb, and readd retries inside
                        // that folder. When the title is missing, the text becomes the code
                        // followed by "nome", for example "12nome".
                        listaDashboards.Add(new
                        {
                            value = codDashboard,
                            text = readd(projetoFisico + "/" + System.IO.Path.GetFileName(arq), codDashboard + "nome")
                        });
                    }
                    // The order is by code, highest first: 12, 3, 1.
                    listaDashboards = listaDashboards.OrderByDescending(d => ((dynamic)d).value).ToList();
                }

                // Obter a lista de DataSources
                var listaDataSources = new List<object>();

                // The data sources of all the dashboards are listed, each component name once.
                listaDataSources = await GetListaDataSources(projetoFisico);
                // Writing slot 2 first builds parms from the session, so lobs answers as company,
                // login, project.
                parms[2] = projeto;

                // Montar também a lista de EstiloDashboard (tracksParms)
                var tracksParms = montalistadados("", "dtracks", "select nome from dtracks");

                return Json(new
                {
                    success = true,
                    message = $"Projeto '{projeto}' importado com sucesso!",
                    projeto = projeto,
                    lobs = parms,
                    lparameters = parameters,
                    listaDashboards = listaDashboards,
                    listaDataSources = listaDataSources,
                    tracksParms = tracksParms
                });
            }
            catch (Exception ex)
            {
                // Every failure from the steps above is logged with an empty origin and returned
                // as the message.
                popup("BI Web - Importar Projeto", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }


        [HttpPost]
        public ActionResult CriarKpiRapido([FromBody] NomeDashboardInput input)
        {
            // Both the item type and the context's module are required; the company may be empty.
            string tipo_dash = input.iaType ?? "";
            string empresa = ContextManager.GetValue("lempresa") ?? "";
            string modulo = ContextManager.GetValue("modulo") ?? "";
            if (string.IsNullOrEmpty(tipo_dash) || string.IsNullOrEmpty(modulo))
                return Json(new { success = false, message = "Parâmetros inválidos." });

            // The id is the lowercased type plus the first 8 hex digits of a new GUID, for example
            // "gauge_1a2b3c4d".
            string novoId = tipo_dash.ToLower() + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The module's DashboardWeb folder must already exist; this method does not create it.
            string caminhoRaiz = mpathr() + $"/{empresa}/intranet/{modulo}/DashboardWeb";
            if (!System.IO.Directory.Exists(caminhoRaiz))
                return Json(new { success = false, message = "Pasta do projeto não encontrada." });

            string caminhoArquivo = System.IO.Path.Combine(caminhoRaiz, novoId + ".xml");
            // Double quotes become &quot; in the title and item name, and CustomItemType receives
            // the type as given.
            string nomeEscapado = tipo_dash.Replace("\"", "&quot;");
            // The raw string literal drops the indentation up to its closing quotes. The dashboard
            // has one custom item laid out alone, and its three custom flags start as false.
            string xml = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <Dashboard CurrencyCulture="pt-BR">
              <Title Text="{nomeEscapado}" />
              <Items>
                <CustomItem ComponentName="customItemDashboardItem1"
                            Name="{nomeEscapado}"
                            CustomItemType="{tipo_dash}">
                  <SliceTables>
                    <SliceTable Name="SliceTable1" />
                  </SliceTables>
                </CustomItem>
              </Items>
              <LayoutOptions>
                <Height Value="600" />
              </LayoutOptions>
              <LayoutTree>
                <LayoutGroup>
                  <LayoutItem DashboardItem="customItemDashboardItem1" />
                </LayoutGroup>
              </LayoutTree>
              <CustomProperties>
                <osaude>false</osaude>
                <orecomendacao>false</orecomendacao>
                <oanomalias>false</oanomalias>
              </CustomProperties>
            </Dashboard>
            """;

            System.IO.File.WriteAllText(caminhoArquivo, xml, System.Text.Encoding.UTF8);
            // The new id is stored in context under dashboardid, and the answer sends the client
            // to /DefaultWeb.
            ContextManager.SetValue("dashboardid", novoId);
            return Json(new { success = true, dashboardId = novoId, url = "/DefaultWeb" });
        }

		private bool verificaSeJaExisteDataSource(string path,  string dashboardIdSelected, string novoNomeDataSourceId)
		{
			// The file is <path>/<company>/intranet/<session module>/DashboardWeb/<id>.xml;
			// XDocument.Load throws when it is missing.
			path = path + "/" + ContextManager.GetValue("lempresa") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardIdSelected + ".xml";

			var xDashboard = XDocument.Load(path);

			// Names are compared exactly, so "Vendas" and "vendas" differ. Every SqlDataSource
			// must have a Name attribute, because .Value is read before the ?? applies.
			var datasources = xDashboard.Descendants("Dashboard")
				.Descendants("DataSources")
				.Elements("SqlDataSource")
				.Where(d => (d.Attribute("Name").Value ?? "")
						== (novoNomeDataSourceId ?? ""));

			// The result is inverted: false when a source with that name exists, true when the
			// name is free.
			if (datasources.Count() > 0)
				return false;   // Já existe

			return true;
		}

		private DataTable ObtenhaDatatableUsuariosAdministradores(string empresa)
		{
			// The three columns hold the login or module, the friendly name and the type; only
			// Administrador rows are returned.
			DataTable dt = new DataTable();
			dt.Columns.Add("Nome");
			dt.Columns.Add("Nome Amigável");
			dt.Columns.Add("Tipo");
			//----------Preencher obtendo pelos conectores------
			string query = "";
			// The external query, its connection text and its type are read for the session's
			// company, and all three must be non-blank to use them.
			string lquery = obtem_externo("sql_externocad", Session("lempresa"));
			string lconexao = obtem_externo("conexao_externo", Session("lempresa"));
			string ltipoc = obtem_externo("tipo_externo", Session("lempresa"));

			if (!string.IsNullOrEmpty(Strings.Trim(lquery)) & !string.IsNullOrEmpty(Strings.Trim(lconexao)) & !string.IsNullOrEmpty(Strings.Trim(ltipoc)))
			{
				// The #login# and #senha# tokens take the session's values escaped, and a company
				// filter is then appended. The configured query must therefore end where a WHERE
				// clause can follow.
				lquery = Strings.Replace(lquery, "#login#", EscaparSql(Session("login")), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
				lquery = Strings.Replace(lquery, "#senha#", EscaparSql(Session("senha")), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
				query = " where empresa='" + EscaparSql(empresa) + "'";
				lquery = lquery + query;

				string ltipoconexao = acha_tipoc(Strings.Trim(ltipoc));

				// The word "path" in the connection text is replaced by the program folder before
				// the query runs, with the type mapped by acha_tipoc.
				DataTable dtd = ExecutaSQLDataTable(lquery, Strings.Replace(lconexao, "path", mpathr(), 1, -1, Microsoft.VisualBasic.CompareMethod.Binary), ltipoconexao);
				if (!(dtd is null))
				{
					for (int x = 0, loopTo = (dtd.Rows.Count - 1); x <= loopTo; x++)
					{
						// The external result must have login and adm columns.
						string login = Strings.Trim(dtd.Rows[x]["login"].ToString());
						string adm = Strings.Trim(dtd.Rows[x]["adm"].ToString());
						// Only "true" or "sim" count as administrator; any other value, including
						// an empty one, is Cliente.
						if ((adm == "true" | adm == "sim"))
						{
							adm = "Administrador";
						}
						else
						{
							adm = "Cliente";
						}
						// The friendly name is read from modulos.ini under the mpathf folder with
						// the key "<login>_amigavel", defaults to the login itself, and is then
						// decoded.
						string amigavel = decifrar(Strings.Trim(read(mpathf() + "/modulos.ini", login + "_amigavel", login)),false,false,"");
						// Rows with a blank login are left out.
						if (!string.IsNullOrEmpty(Strings.Trim(login)))
						{
							var mydataRow = dt.NewRow();
							mydataRow[0] = login;
							mydataRow[1] = amigavel;
							mydataRow[2] = adm;
							dt.Rows.Add(mydataRow);
						}

					}
				}
			}
			else
			{
				// Without external settings, the company's aplicativos rows are listed instead,
				// one per module.
				var dtv = ExecutaSQLDataTable("Select * from aplicativos where empresa='" + EscaparSql(empresa) + "'",fconexaoap());
				for (int x = 0, loopTo1 = (dtv.Rows.Count - 1); x <= loopTo1; x++)
				{
					string modulo = snull(dtv.Rows[x]["modulo"], "");
					string path = mpathr();
					string tipo = "";
					var adm = snull(dtv.Rows[x]["adm"], "");
					if ((adm == "true" | adm == "sim"))
					{
						tipo = "Administrador";
					}
					else
					{
						tipo = "Cliente";
					}
					// The value "criador" first yields Cliente and is then overridden to Criador,
					// so it is never returned as administrator.
					if (adm == "criador")
					{
						tipo = "Criador";
					}
					var amigavel = snull(dtv.Rows[x]["amigavel"], "");
					if (!string.IsNullOrEmpty(Strings.Trim(modulo)))
					{
						var mydataRow = dt.NewRow();
						mydataRow[0] = modulo;
						mydataRow[1] = amigavel;
						mydataRow[2] = tipo;
						dt.Rows.Add(mydataRow);
					}
				}
			}

			// Only rows typed Administrador are kept.
			var dtv1 = dt.Select("[Tipo] = 'Administrador'");

			// CopyToDataTable throws InvalidOperationException when no row matched, so a company
			// without administrators ends in an exception rather than an empty table.
			return dtv1.CopyToDataTable();
		}

		public DataTable JsonToDataTable(string jsonContent)
		{

			// Wrapping turns a JSON array into repeated record elements: [{"a":1},{"a":2}] becomes
			// <records><record><a>1</a></record><record><a>2</a></record></records>.
			var xmlNode = JsonConvert.DeserializeXmlNode("{records:{record:" + jsonContent + "}}");

			var doc = new XmlDocument();
			doc.LoadXml(xmlNode.InnerXml.Replace("<record>", "").Replace("</record>", ""));

			// The reader runs over the wrapped node, so DataSet inference sees every record
			// element.
			var xmlReader = new XmlNodeReader(xmlNode);

			var dataSet = new DataSet();

			// Inference creates one table per nested element, linked by generated id columns and
			// relations that would otherwise block column removal.
			dataSet.EnforceConstraints = false;
			dataSet.ReadXml(xmlReader);

			var lstColumn = new List<string>();
			int i = 0;

			foreach (DataTable item in dataSet.Tables)
			{
				// Remove Relations
				while (item.ChildRelations.Count > 0)
				{
					DataRelation childRelation = item.ChildRelations[0];
					// A relation's matching constraint on the child table is removed before the
					// relation, because the relation cannot be removed while that constraint
					// depends on it.
					dataSet.Tables[childRelation.ChildTable.TableName].Constraints.Remove(childRelation.RelationName);
					dataSet.Relations.Remove(childRelation);
				}

				while (item.ParentRelations.Count > 0)
				{
					dataSet.Relations.Remove(item.ParentRelations[0]);
				}

				// Remove Constrait
				item.Constraints.Clear();


				// Remove RecordId Column
				var idx = item.Columns.IndexOf("Record_Id");
				if (idx != -1) item.Columns.RemoveAt(idx);


				// The first table's columns keep their own names, while later tables are prefixed,
				// such as "address/city"; any column with record_id in its name is skipped.
				foreach (DataColumn itemColumn in item.Columns)
				{
					if (i > 0)
					{
						if (!itemColumn.ColumnName.ToLower().Contains("record_id"))
						{
							lstColumn.Add(item.TableName + "/" + itemColumn.ColumnName);
						}
					}
					else
					{
						if (!itemColumn.ColumnName.ToLower().Contains("record_id"))
						{
							lstColumn.Add(itemColumn.ColumnName);
						}
					}
				}
				i++;
			}

			var dtResult = new DataTable();

			foreach (var item in lstColumn)
			{
				dtResult.Columns.Add(item);
			}

			// The row count comes from the first table, and row j is read from every table. Each
			// nested table must therefore have at least as many rows as the first.
			var recordCount = dataSet.Tables[0].Rows.Count;

			for (int j = 0; j <= recordCount - 1; j++)
			{
				var drNewRow = dtResult.NewRow();

				var lstItemArray = new List<string>();

				foreach (DataTable item in dataSet.Tables)
				{
					DataRow r = item.Rows[j];
					foreach (var itemArray in r.ItemArray)
					{
						// DBNull becomes "" and every other value becomes its trimmed text, so
						// every result column is a string.
						if (itemArray!=DBNull.Value) {
							lstItemArray.Add(itemArray.ToString().Trim());
						} else
						{
							lstItemArray.Add("");
						}
						
					}
				}


				// Values are laid out in the same table and column order used to build dtResult's
				// columns.
				drNewRow.ItemArray = lstItemArray.ToArray();

				dtResult.Rows.Add(drNewRow);

			}

			return dtResult;
		}

		public DataTable GetDataTableFromJsonString(string json)
		{
			// Parsing the Json into a JObject
			var rawDataObject = JObject.Parse(json);

			// Taking the first array from all the available arrays in our JSON Object
			var JsonArray = rawDataObject.Descendants().Where(d => d is JArray).FirstOrDefault();

			// Reconstruct the JSON String
			var rebuildArray = new JArray();
			// A JSON without any array leaves JsonArray null and throws here; non-object items of
			// the array are skipped.
			foreach (JObject row in JsonArray.Children<JObject>())
			{
				var cleanRow = new JObject();
				foreach (var column in row.Properties())
				{
					// Only include JValue types
					if (column.Value is JValue)
					{
						// Nested objects and arrays are dropped, so {"id":1,"tags":[],"name":"x"}
						// keeps only id and name.
						cleanRow.Add(column.Name, column.Value);
					}
				}

				rebuildArray.Add(cleanRow);
			}

			// Return the converted DataTable
			return JsonConvert.DeserializeObject<DataTable>(rebuildArray.ToString());
		}

		public bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// The certificate is accepted only when the TLS layer reports no policy errors at all.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

	
        #region Import of an exported project (Importar)

        // What the import answers as "lobs": company, login and, once known, the imported project.
        private string[] _parmsImportacao;
        /// <summary>
        /// Built on the first access from the session and kept for the life of this controller
        /// instance; its third slot stays empty until Importar fills it.
        /// </summary>
        private string[] parms => _parmsImportacao ??= new[] { Session("lempresa") ?? "", Session("login") ?? "", "" };
        // The connection parameters of the imported project ("lparameters"): none are carried by
        // an export, so the answer holds an empty text.
        private string parameters = "";
        // Where the import's messages are logged from: the program's folder.
        private string fixedPath => mpathr();

        /// <summary>Shows a titled message to the user by writing it to the operations log.</summary>
        private sealed class MensagensImportacao
        {
            private readonly DefaultWebController controller;
            public MensagensImportacao(DefaultWebController controller) { this.controller = controller; }
            /// <summary>
            /// Writes the message with level 1 and the given origin as the log source.
            /// </summary>
            public void LerMensagens_VModal(string titulo, string mensagem, string origem) => controller.grava_log(titulo, mensagem, origem, 1);
        }

        /// <summary>
        /// A new wrapper is made on each access; it holds nothing but the controller.
        /// </summary>
        private MensagensImportacao MessagesService => new MensagensImportacao(this);

        /// <summary>
        /// Logs with an empty origin, as Importar's catch needs.
        /// </summary>
        private void popup(string titulo, string mensagem) => grava_log(titulo, mensagem, "", 1);

        /// <summary>The folder of a project inside the company's intranet: its plain name.</summary>
        private static string GetProjetoPath(string projeto)
        {
            // An invalid name throws InvalidOperationException, which Importar's catch turns into
            // a failure answer.
            var nome = NormalizarNomeProjetoImportacao(projeto);
            if (string.IsNullOrEmpty(nome)) throw new InvalidOperationException("Projeto inválido.");
            return nome;
        }

        /// <summary>
        /// Registers the imported project as a Dashboard Web application of the session's company,
        /// unless the company already has it.
        /// </summary>
        private void CadastrarProjeto(string idAplicativo, string projeto, string titulo, string descricao, string adm)
        {
            // The company comes from the session, not from the archive, so the project is
            // registered for whoever imports it.
            string empresa = Session("lempresa") ?? "";
            if (ProjetoDashboardWebExiste(projeto, empresa)) return;
            using (SQLiteConnection conexao = new SQLiteConnection(fconexaoap()))
            {
                conexao.Open();
                using (SQLiteCommand comando = conexao.CreateCommand())
                {
                    // The type is fixed to Dashboard Web, the friendly name equals the module
                    // name, and quandocriou is SQLite's local time at insert.
                    comando.CommandText = "INSERT INTO aplicativos (empresa, modulo, tipomodulo, amigavel, quandocriou) VALUES (@empresa, @modulo, 'Dashboard Web', @amigavel, strftime('%Y-%m-%d %H:%M:%S','now','localtime'))";
                    comando.Parameters.AddWithValue("@empresa", empresa);
                    comando.Parameters.AddWithValue("@modulo", projeto);
                    comando.Parameters.AddWithValue("@amigavel", projeto);
                    comando.ExecuteNonQuery();
                }
            }
            // The log is written only when a row was inserted; idAplicativo, titulo, descricao and
            // adm appear nowhere else.
            grava_log("BI Web - Importar Projeto", "Projeto cadastrado: " + idAplicativo + " (" + titulo + " / " + descricao + ", adm=" + adm + ")", "", 1);
        }

        /// <summary>
        /// The numbered part of a dashboard file name ("dashboard12.xml" gives "12"): with no
        /// separator, the given run of digits of the name (1 = first); with one, the given piece.
        /// "" when there is none.
        /// </summary>
        private static string extrai(string nomeArquivo, string separador, int parte)
        {
            // "dash3_v12.xml" with no separator gives ["3","12"], so part 1 is "3"; with separator
            // "_" it gives ["dash3","v12"].
            var semExtensao = Path.GetFileNameWithoutExtension(nomeArquivo ?? "");
            string[] partes = string.IsNullOrEmpty(separador)
                ? Regex.Matches(semExtensao, @"\d+").Select(m => m.Value).ToArray()
                : semExtensao.Split(separador);
            // Parts count from 1; 0 or a part past the end gives "".
            return parte >= 1 && parte <= partes.Length ? partes[parte - 1] : "";
        }

        /// <summary>
        /// The title of a dashboard file (named by the project folder and its file name, kept in
        /// the project's DashboardWeb folder); the key when it has none.
        /// </summary>
        private static string readd(string arquivoDashboard, string chave)
        {
            try
            {
                // A missing file is retried in the DashboardWeb subfolder of the same directory,
                // which is where Importar's paths point.
                if (!System.IO.File.Exists(arquivoDashboard))
                    arquivoDashboard = Path.Combine(Path.GetDirectoryName(arquivoDashboard) ?? "", "DashboardWeb", Path.GetFileName(arquivoDashboard));
                // The title is the Text attribute of the root's Title element; a missing element
                // or attribute gives the key, and so does any load error through the catch.
                var titulo = XDocument.Load(arquivoDashboard).Root?.Element("Title")?.Attribute("Text")?.Value;
                return string.IsNullOrWhiteSpace(titulo) ? chave : titulo;
            }
            catch (Exception) { return chave; }
        }

        /// <summary>The data sources of the project's dashboards, by component name, once each.</summary>
        private static Task<List<object>> GetListaDataSources(string projetoFisico)
        {
            var lista = new List<object>();
            // Names are deduplicated case-insensitively, so "ds1" and "DS1" appear once, with the
            // text of the first file read.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pasta = Path.Combine(projetoFisico, "DashboardWeb");
            if (Directory.Exists(pasta))
            {
                // Files are read in ordinal name order, which decides which duplicate wins.
                foreach (var arquivo in Directory.GetFiles(pasta, "*.xml").OrderBy(x => x, StringComparer.Ordinal))
                {
                    XDocument xml;
                    // Files that fail to load as XML are skipped instead of failing the list.
                    try { xml = XDocument.Load(arquivo); } catch (Exception) { continue; }
                    // Every child of the root's DataSources element counts, whatever its kind.
                    foreach (var fonte in xml.Root?.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        var nomeComponente = fonte.Attribute("ComponentName")?.Value ?? "";
                        // Sources without a ComponentName, or whose name was already seen, are
                        // skipped; HashSet.Add returns false for a name already present.
                        if (nomeComponente.Length == 0 || !vistos.Add(nomeComponente)) continue;
                        lista.Add(new { value = nomeComponente, text = fonte.Attribute("Name")?.Value ?? nomeComponente });
                    }
                }
            }
            // The work is synchronous, and an already completed task is returned.
            return Task.FromResult(lista);
        }

        /// <summary>
        /// A value/text list from a query of the company's styles database (the first column gives
        /// both); an unknown table gives an empty list.
        /// </summary>
        private List<object> montalistadados(string filtro, string tabela, string sql)
        {
            var lista = new List<object>();
            DataTable dt;
            // The query always runs on the applications sqlite database, and any error gives an
            // empty list.
            try { dt = ExecutaSQLDataTable(sql, fconexaoap(), "sqlite"); }
            catch (Exception) { return lista; }
            if (dt == null) return lista;
            foreach (DataRow row in dt.Rows)
            {
                var valor = Convert.ToString(row[0]) ?? "";
                // An empty filter keeps every row; otherwise the first column must contain the
                // filter, in any case, so "az" keeps "Azul".
                if (string.IsNullOrEmpty(filtro) || valor.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                    lista.Add(new { value = valor, text = valor });
            }
            return lista;
        }

        #endregion
}
}

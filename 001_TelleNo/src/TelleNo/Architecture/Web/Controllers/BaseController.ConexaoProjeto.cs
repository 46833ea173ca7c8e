/*
 * Builds database connection strings for the session's project, expands #token# placeholders in
 * text, copies folder trees, writes monthly log files and screens input words, all as helpers
 * shared by every controller. pega_conexao chooses a connection from the application row, then the
 * company string, then the user string, and finally passes it through trocabanco and trocaservidor
 * when the session names a database or server. repc fills placeholders in a fixed order from
 * ContextManager, Session and ViewBag values. The log writers append to files whose names carry
 * the current year and month, under folders below mpathr().
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using TelleNo.Architecture.Web.Services;
using BIWebIA.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TelleNo.Architecture.Web.Controllers;

public partial class BaseController : Controller
{
        /// <summary>
        /// Walks depth-first and calls chmod on each subdirectory before descending into it. Plain
        /// files and the starting path itself are never passed to chmod. An unreadable folder
        /// throws out of the whole walk.
        /// </summary>
        public void verifica_permissoes_linux_recursivo(string path)
        {
            string[] fileSystemEntries = Directory.GetFileSystemEntries(path);
            foreach (string entrada in fileSystemEntries)
            {
                if (Directory.Exists(entrada))
                {
                    chmod(entrada);
                    verifica_permissoes_linux_recursivo(entrada);
                }
            }
        }

        /// <summary>
        /// Copies Src into Dest recursively and counts entries in tot. For example, a Src with 3
        /// entries, one being a folder with 2 entries, started with tot 0, gives 3, then the inner
        /// call returns 5. A general failure still returns Ok with Status false, so callers must
        /// check Status rather than the result type.
        /// </summary>
        public IActionResult CopyDirectory(string Src, string Dest, int tot)
        {
            try
            {
                if (!Directory.Exists(Dest))
                    CreateDirectory1(Dest);
                // Guarantees a trailing separator so that Dest plus a file name forms a child
                // path; an empty Dest makes Substring throw into the outer catch.
                if (Dest.Substring(Dest.Length - 1, 1) != Conversions.ToString(Path.DirectorySeparatorChar))
                    Dest = Dest + Conversions.ToString(Path.DirectorySeparatorChar);
                string[] fileSystemEntries = Directory.GetFileSystemEntries(Src);
                tot += fileSystemEntries.Count();
                foreach (string path in fileSystemEntries)
                {
                    if (Directory.Exists(path))
                    {
                        // The running total is passed down, so the inner call's Total already
                        // includes this level's count and replaces tot instead of being added to
                        // it.
                        IActionResult act = CopyDirectory(path, Dest + Path.GetFileName(path), tot);
                        if (act is OkObjectResult)
                        {
                            CopyResult resultadoCopia = (((OkObjectResult)act).Value as CopyResult);

                            if (resultadoCopia != null)
                            {
                                tot = resultadoCopia.Total;
                            }
                            else
                            {
                                // An Ok result that holds no CopyResult sets the count to zero.
                                tot = 0;
                            }
                        }
                        else
                        {
                            tot = 0;
                        }
                    }
                    else
                    {
                        // A single file that fails to copy is logged and skipped, so the rest of
                        // the tree still copies and Status stays true.
                        try
                        {
                            // Overwrite is true, so files already present in Dest are replaced.
                            System.IO.File.Copy(path, Dest + Path.GetFileName(path), true);
                        }
                        catch(Exception ex)
                        {
                            grava_log_operacoes("", "", "", "Ero Backup Semanal", ex.Message);
                        }
                    }
                }
                
                return Ok(new CopyResult
                {
                    Status = true,
                    Total = tot
                });
                
            }
            catch (Exception ex)
            {
                return Ok(new CopyResult
                {
                    Status = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Builds a three-line text joined by carriage returns: company with licensee, version,
        /// then the session login.
        /// </summary>
        public string info()
        {
            string str = "";
            string str1 = "";
            // The oem key in modulos.ini takes priority; the license file is read only when that
            // key is blank.
            string str2 = read(Directory.GetCurrentDirectory() + "/modulos.ini", "oem", "", (string)null, 0);
            string str3 = Dns.GetHostName().ToString();
            // A host-specific license file is preferred, with a generic one used when none exists
            // for this machine's name.
            string path = Directory.GetCurrentDirectory() + "/license_" + str3 + ".dll";
            if (!System.IO.File.Exists(path))
                path = Directory.GetCurrentDirectory() + "/license.dll";
            if (string.IsNullOrEmpty(Strings.Trim(str2)))
                str2 = Strings.Trim(Encrypt(nread(path, Encrypt("oem"))));
            string str4 = Conversions.ToString('\r') + traduz("Licenciado para: ") + str2;
            // When the licenciadoo setting is "true", the licensee part is dropped from the first
            // line.
            if (Strings.Trim(cread(Directory.GetCurrentDirectory() + "/config.ini", "licenciadoo", "false")) == "true")
                str4 = "";
            if (System.IO.File.Exists(Directory.GetCurrentDirectory() + "/bin/MyBI.dll"))
            {
                string shortDateString = System.IO.File.GetLastWriteTime(Directory.GetCurrentDirectory() + "/bin/MyBI.dll").ToShortDateString();
                DateTime dateTime = Conversions.ToDate(shortDateString);
                // The version is the last write date of MyBI.dll: the year's last two digits, then
                // month and day without leading zeros, joined by dots. It stays empty when that
                // file is absent.
                str1 = Strings.Mid(dateTime.Year.ToString(), 3, 2) + "." + dateTime.Month.ToString() + "." + dateTime.Day.ToString();
            }
            str = traduz("Empresa: ") + ContextManager.GetValue("lempresa") + str4 + Conversions.ToString('\r') + traduz("Versão: ") + str1 + Conversions.ToString('\r') + traduz("Usuário: ") + Session("login");
            return str;
        }

        /// <summary>
        /// Returns false when any whitespace-separated word of input equals a listed word, ignoring
        /// case. Only whole tokens match: "DROP table" fails, while "dropped" passes. Null input
        /// counts as empty and passes.
        /// </summary>
        public static bool ValidaDados(string input, int n = 0)
        {
            string palavrasProibidas = "select,insert,update,delete,drop,--,',or";
            // Mode 1 checks only the four data-changing keywords, so select, comment dashes,
            // quotes and "or" are allowed.
            if (n == 1)
                palavrasProibidas = "insert,update,delete,drop";
            string[] MyArray = Strings.Split(palavrasProibidas, ",");
            string[] Words = (input ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int primeiroIndice = Information.LBound(MyArray, 1);
            int ultimoIndice = Information.UBound(MyArray, 1);
            for (int i = primeiroIndice; i <= ultimoIndice; i++)
            {
                if (Words.Contains(MyArray[i], StringComparer.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Appends to the monthly operations file in the log folder without creating that folder
        /// first and without taking _lock.
        /// </summary>
        public void grava_logw(string lo_login, string lo_empresa, string lo_whats, string lo_message)
        {
            string mesAno = DateTime.Now.ToString("yyyyMM");
            using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/log/log_operacoes_" + mesAno + ".log", append: true))
            {
                streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_empresa + " " + lo_whats + " " + lo_message);
            }
        }

        /// <summary>
        /// Despite its name, lo_login is used as the title. Lines are written only when the
        /// lowercased title holds a WhatsApp operation phrase or a problem word; all others are
        /// dropped silently.
        /// </summary>
        public void grava_log_whats(string lo_login, string lo_modulo = "", string lo_empresa = "", string lo_operacao = "", string lo_conteudo = "")
        {
            try
            {
                string titulo = (lo_login ?? "").ToLowerInvariant();
                string[] indicadoresProblema = new string[]
                {
                    "erro", "error", "exceção", "exception", "falha", "failed",
                    "inválid", "invalid", "incomplet", "não encontr", "nao encontr",
                    "not found", "desconhecid", "unknown", "rejeitad", "recusad",
                    "negad", "unauthorized", "forbidden", "sem url", "token vazio",
                    "key não", "key nao"
                };
                bool operacaoWhats = titulo.Contains("whats recebido") ||
                    titulo.Contains("whats webhook acionado") ||
                    titulo.Contains("mensagem duplicada ignorada") ||
                    titulo.Contains("whats resposta enviada") ||
                    titulo.Contains("chamado interno whats");

                // Matching is by substring, so "Erro ao enviar" qualifies through "erro" and "not
                // found" qualifies anywhere in the title.
                if (!operacaoWhats && !indicadoresProblema.Any(indicador => titulo.Contains(indicador)))
                    return;

                if (!Directory.Exists(mpathr() + "/log"))
                    CreateDirectory1(mpathr() + "/log");

                string mesAno = DateTime.Now.ToString("yyyyMM");
                using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/log/log_whats_" + mesAno + ".log", append: true))
                {
                    streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_modulo + " " + lo_empresa + " " + lo_operacao + " " + lo_conteudo);
                }
            }
            catch (Exception ex)
            {
                // Write failures are routed to grava_log instead of propagating to the caller.
                grava_log("erro ao gravar log whats", ex.Message, "", 0);
            }
        }

        public void grava_log_operacoes(string lo_login, string lo_modulo, string lo_empresa, string lo_operacao, string lo_conteudo)
        {
            // Holding _lock while the folder is checked and the file is appended keeps concurrent
            // calls that share this lock from interleaving writes to the same monthly file.
            lock (_lock)
            {
                if (!Directory.Exists(mpathr() + "/logOperacoes"))
                    CreateDirectory1(mpathr() + "/logOperacoes");
                string mesAno = DateTime.Now.ToString("yyyyMM");
                using (StreamWriter streamWriter = new StreamWriter(mpathr() + "/logOperacoes/log_operacoes_" + mesAno + ".log", append: true))
                {
                    streamWriter.WriteLine(Conversions.ToString(DateTime.Now) + " " + lo_login + " " + lo_modulo + " " + lo_empresa + " " + lo_operacao + " " + lo_conteudo);
                }
            }
        }

        public void grava_log_operacoes(BIWebIA.Models.log_gravacoes log, string lo_modulo)
        {
            // Maps the record's text into the login column and its portal URL into the content
            // column, leaving company and operation blank.
            grava_log_operacoes(log.log_texto, lo_modulo, "", "", log.urlportal);
        }

        /// <summary>
        /// The portal path a scheduled job logs under when it was started without one: this program's working folder.
        /// </summary>
        public string getWebPathFenraVelJob(string caminho)
        {
            // Null and empty both fall back to mpathr().
            return string.IsNullOrEmpty(caminho) ? mpathr() : caminho;
        }

        /// <summary>
        /// Maps a language name to a culture code, ignoring case. English names give "en", Spanish
        /// names give "es", and any other value gives "pt-BR".
        /// </summary>
        public string selidioma(string loa)
        {
            string nomeIdioma = Strings.LCase(loa);
            if (!(nomeIdioma == "english" || nomeIdioma == "inglês"))
            {
                if (nomeIdioma == "spanish" || nomeIdioma == "espanhol")
                    return "es";
                return "pt-BR";
            }
            return "en";
        }

        /// <summary>
        /// Returns null when the sqlite application table has no row for the session's module and
        /// company. Single quotes in both values are doubled before they go into the query text.
        /// </summary>
        public string pega_conexao()
        {
            string empresaSessao = ContextManager.GetValue("lempresa") ?? string.Empty;
            string loginSessao = ContextManager.GetValue("login") ?? string.Empty;
            string moduloSessao = ContextManager.GetValue("modulo") ?? string.Empty;
            string tipoConexao = ContextManager.GetValue("tipoconexao") ?? string.Empty;

            DataTable dataTable = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + moduloSessao.Replace("'", "''") + "' and empresa='" + empresaSessao.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "");
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                string excecoesUsuario = snull(readu("texcecao", loginSessao), "");
                string conexaoEmpresa = decifrar(snull(reademp("empstring", empresaSessao), ""));
                string conexaoUsuario = decifrar(snull(readu("ustring", loginSessao), ""));
                string senhaUsuario = decifrar(snull(readu("usenhastring", loginSessao), ""));
                string senhaEmpresa = snull(reademp("empsenhastring", empresaSessao), "");
                // The application row is the starting connection, with its #senha# marker filled
                // from the row's own password column.
                string conexao = decifrar(snull(dataTable.Rows[0]["tconexao"], ""));
                conexao = conexao.Replace("#senha#", snull(dataTable.Rows[0]["txtsenha"], ""));
                // A non-blank company string replaces the application connection, with its line
                // breaks flattened to spaces and its password inserted.
                if (!string.IsNullOrEmpty(Strings.Trim(conexaoEmpresa)))
                {
                    conexaoEmpresa = conexaoEmpresa.Replace('\r', ' ');
                    conexaoEmpresa = conexaoEmpresa.Replace('\n', ' ');
                    conexao = conexaoEmpresa;
                    conexao = conexao.Replace("#senha#", senhaEmpresa);
                }
                // This second assignment applies to any non-empty company string, including one
                // made only of whitespace, which the check above skips.
                if (conexaoEmpresa != "")
                {
                    conexao = conexaoEmpresa.Replace("#senha#", senhaEmpresa);
                }
                // A user string replaces everything chosen so far unless the module name occurs in
                // the user's exception text. Because that test is a substring check, module
                // "vendas" is also excepted by an exception text of "vendas2".
                if (conexaoUsuario != "" & !excecoesUsuario.Contains(moduloSessao))
                {
                    conexaoUsuario = conexaoUsuario.Replace('\r', ' ').Replace('\n', ' ');
                    conexaoUsuario = conexaoUsuario.Replace("#senha#", senhaUsuario);
                    conexao = conexaoUsuario;
                }

                // A marker left unresolved is only logged, and the connection is still returned.
                if (conexao.Contains("#senha#", StringComparison.OrdinalIgnoreCase))
                {
                    grava_log("Conexao BI com marcador de senha nao resolvido", $"empresa={empresaSessao}; modulo={moduloSessao}; login={loginSessao}", "", 1);
                }
                
                // Session overrides are applied last, so they act on whichever connection won
                // above.
                if (!string.IsNullOrEmpty(Session("nomebanco")))
                {
                    conexao = trocabanco(conexao, Session("nomebanco"));
                }
                if (!string.IsNullOrEmpty(Session("nomeservidor")))
                {
                    conexao = trocaservidor(conexao, Session("nomeservidor"));
                }
                // The type test is an exact, case-sensitive match on "SQL", and the option is
                // appended only when it is not already present in that exact casing.
                if (tipoConexao == "SQL" && conexao.IndexOf("TrustServerCertificate") == -1)
                {
                    conexao += ";TrustServerCertificate=True";
                }
                return conexao;
            }
            return null;
        }

        /// <summary>
        /// Takes the value after "server=" (7 characters) or, failing that, after "data source"
        /// plus one character for the equals sign (12). The value ends at the next semicolon or at
        /// the end of the string. For "Server=db1;Database=x" the value is "db1". Every occurrence
        /// of that text in the string is replaced, not only the one after the key. Each call is
        /// logged.
        /// </summary>
        public string trocaservidor(string cone, string nomeservidor)
        {
            string not_null_cone = cone;
            int tamanhoChave = 0;
            int posicaoChave = Strings.InStr(Strings.LCase(cone), "server=");
            tamanhoChave = 7;
            if (posicaoChave == 0)
            {
                posicaoChave = Strings.InStr(Strings.LCase(cone), "data source");
                tamanhoChave = 12;
            }
            int posicaoFim = 0;
            if (posicaoChave > 0)
            {
                posicaoFim = Strings.InStr(posicaoChave + 1, Strings.LCase(cone), ";");
                if (posicaoFim > 0)
                {
                    string servidorAtual = Strings.Mid(cone, posicaoChave + tamanhoChave, posicaoFim - posicaoChave - tamanhoChave);
                    not_null_cone = Strings.Replace(cone, servidorAtual, nomeservidor, 1, -1);
                }
                else
                {
                    string servidorAtual = Strings.Mid(cone, posicaoChave + tamanhoChave);
                    not_null_cone = Strings.Replace(cone, servidorAtual, nomeservidor, 1, -1);
                }
            }

            grava_log("troca_servidor", "", nomeservidor);
            return not_null_cone;
        }

        /// <summary>
        /// Works like trocaservidor with "initial catalog=" (16 characters) or "database=" (9). For
        /// "Server=s;Database=old" the key starts at position 10, so the value is read from
        /// position 19 and is "old".
        /// </summary>
        public string trocabanco(string cone, string nomebanco)
        {
            string not_null_cone = null;
            not_null_cone = cone;
            int tamanhoChave = 0;
            int posicaoChave = Strings.InStr(Strings.LCase(cone), "initial catalog");
            tamanhoChave = 16;
            if (posicaoChave == 0)
            {
                posicaoChave = Strings.InStr(Strings.LCase(cone), "database");
                tamanhoChave = 9;
            }

            int posicaoFim = 0;
            if (posicaoChave > 0)
            {
                posicaoFim = Strings.InStr(posicaoChave + 1, Strings.LCase(cone), ";");
                if (posicaoFim > 0)
                {
                    string bancoAtual = Strings.Mid(cone, posicaoChave + tamanhoChave, posicaoFim - posicaoChave - tamanhoChave);
                    not_null_cone = Strings.Replace(cone, bancoAtual, nomebanco, 1, -1);
                }
                else
                {
                    string bancoAtual = Strings.Mid(cone, posicaoChave + tamanhoChave);
                    not_null_cone = Strings.Replace(cone, bancoAtual, nomebanco, 1, -1);
                }
            }

            grava_log("troca_nomebanco", "", nomebanco);
            return not_null_cone;
        }

        /// <summary>
        /// The login, grupos and usu arguments are overwritten from the context when an HTTP
        /// context exists, and usu is always cleared first. Without a context, the caller's login
        /// is used and the #projeto# and #empresa# tokens are left in place.
        /// </summary>
        public string repc(string x, string lastname = "", string mask = "", string login = "", string grupos = "", string usu = "")
        {
            string result = null;
            string textrpc = "";
            usu = "";
            if (base.HttpContext != null)
            {
                login = ContextManager.GetValue("login") ?? string.Empty;
                grupos = ContextManager.GetValue("grupousuario");
                usu = ContextManager.GetValue("amigavel");

                x = x.Replace("#projeto#", Session("modulo"));
                x = x.Replace("#empresa#", Session("lempresa"));
            }
            x = x.Replace("#login#", login);
            x = DashboardLastUpdate.Expand(this, x);
            x = x.Replace("#login_amigavel#", usu);
            x = x.Replace("#perfil#", ContextManager.GetValue("perfil") ?? string.Empty, StringComparison.OrdinalIgnoreCase);

            // Each comma-separated name in parametrosdireto becomes a #name# token, replaced by
            // that name's context value regardless of case. A missing value becomes an empty
            // string.
            string directParams = ContextManager.GetValue("parametrosdireto") ?? string.Empty;
            foreach (string rawParam in directParams.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string param = rawParam.Trim();
                if (param.Length == 0)
                    continue;

                string paramValue = ContextManager.GetValue(param) ?? string.Empty;
                x = x.Replace("#" + param + "#", paramValue, StringComparison.OrdinalIgnoreCase);
            }
            
            result = x;
            // The token test is case-sensitive, and an empty group list leaves #grupousuario# for
            // the loop below.
            if (Strings.InStr(x, "#grupousuario#", CompareMethod.Binary) > 0 & !string.IsNullOrEmpty(grupos))
            {
                string[] listaGrupos = Strings.Split(grupos, ",");
                string gruposFormatados = "";
                int num;
                if (listaGrupos.Length == 1)
                {
                    x = x.Replace("#grupousuario#", Strings.Trim(grupos));
                }
                else
                {
                    // Groups are joined so that a template already quoting the token forms a list.
                    // For "a, b, c", the text a','b','c inside '#grupousuario#' yields
                    // 'a','b','c'.
                    int indice = 0;
                    int ultimoIndice = listaGrupos.Length - 1;
                    while (true)
                    {
                        num = indice;
                        int num4 = ultimoIndice;
                        if (num > num4)
                        {
                            break;
                        }

                        if (!string.IsNullOrEmpty(Strings.Trim(gruposFormatados)))
                            gruposFormatados += ",";
                        string to_si = "'";
                        string cl_si = "'";
                        if (indice == 0)
                            to_si = "";

                        if (indice == listaGrupos.Length - 1)
                            cl_si = "";

                        gruposFormatados = gruposFormatados + to_si + Strings.Trim(listaGrupos[indice]) + cl_si;

                        num = indice + 1;
                        indice = num;
                    }
                    grava_log("grupos=", gruposFormatados);
                    x = x.Replace("#grupousuario#", Strings.Trim(gruposFormatados));
                }
            }

            try
            {
                // The session value must look like name=value; text after a second equals sign is
                // dropped. A value without an equals sign fails the index and the exception is
                // swallowed.
                if (Session("parametroav") != "")
                {
                    string[] partesParametro = Session("parametroav").ToString()?.Split("=");
                    x = Strings.Replace(x, "#" + partesParametro[0] + "#", partesParametro[1]);
                }
            }
            catch
            {
            }

            x = x.Replace("#dataehora#", DateTime.Now.ToString());

            // #login# is replaced a second time because values inserted since the first pass may
            // contain it.
            x = x.Replace("#login#", login);
            try
            {
                int tentativasSemTroca = 0;
                // The plain "#" test makes the loop run while any hash remains. extrai picks the
                // next token to handle, and the four filter tokens are filled from ViewBag.
                while (Strings.InStr(Strings.LCase(x), "#tfiltro4") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro3") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro2") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#combo") > 0 | Strings.InStr(Strings.LCase(x), "gauge_") > 0 | Strings.InStr(Strings.LCase(x), "label_") > 0 | Strings.InStr(Strings.LCase(x), "#tfiltro") > 0 | Strings.InStr(Strings.LCase(x), "#") > 0 | Strings.InStr(Strings.LCase(x), "#diasuteis#") > 0)
                {
                    textrpc = extrai(x);
                    if (Strings.LCase(textrpc) == "tfiltro")
                    {
                        x = x.Replace("#tfiltro#", base.ViewBag.tfiltro);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro2")
                    {
                        x = x.Replace("#tfiltro2#", base.ViewBag.tfiltro2);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro3")
                    {
                        x = x.Replace("#tfiltro3#", base.ViewBag.tfiltro3);
                        result = x;
                    }
                    else if (Strings.LCase(textrpc) == "tfiltro4")
                    {
                        x = x.Replace("#tfiltro4#", base.ViewBag.tfiltro4);
                        result = x;
                    }
                    else
                    {
                        // Only passes that match no filter token are counted; after ten of them
                        // the loop stops and leaves the remaining tokens in the text.
                        tentativasSemTroca++;
                        if (tentativasSemTroca == 10)
                        {
                            break;
                        }
                    }
                }

                result = x;
            }
            catch (Exception)
            {
                // On any error, the text is returned with whatever substitutions were done before
                // the failure.
                result = x;
            }

            return result;
        }   
}

/*
 * Serves the dashboard's AI features: prompt suggestions and custom context for a dashboard item,
 * per-dashboard AI instructions with attached reference files, support requests that become both
 * an AI call and a ticket row in a separate SQLite database, and AI suggestions for new dashboard
 * items. Paths built from session or request values are checked with CaminhoDentroDaBase or
 * Path.GetFileName before use, and the instruction and file endpoints answer an ArgumentException
 * from those checks with a 400. Instructions live in a .memo file and uploaded-file metadata in a
 * JSON config beside it, under the company's formatacoes folder; each file endpoint reads that
 * config, changes its list and writes it back. GerarIASaude registers the ticket first, then calls
 * AcessarIA and extracts a JSON object from the reply with ExtrairObjetoJsonRespostaIA, reporting
 * failures through Sendoutlook.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Net;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using System.Security.Policy;
using System.Net.Security;
using System.Net.Http;
using RestSharp;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Converters;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;
using System.Net.Http.Json;
using System.Data.OleDb;
using System.Drawing.Printing;
using DevExpress.Xpo.Logger;
using DevExpress.Drawing;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Parameters;
using Microsoft.AspNetCore.Http.Features;
using System.Linq;
using System.Linq.Expressions;
using ExcelDataReader;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;
using System.Threading.Tasks;


using DocumentFormat.OpenXml.Packaging;


using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using iText;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Builds the prompt panel for a dashboard item: custom AI context from a .prompt file, an
        /// optional reference file name, clickable suggestions from the company's per-dashboard
        /// list and the three newest history entries from the whatsapp table. Each kept suggestion
        /// is also appended to listaprompts as "label|text". status is true when either the context
        /// or the panel HTML is non-blank.
        /// </summary>
        [HttpPost]
        public Retornor loadpromptsw([FromBody] Idados dados, List<string> listaprompts, string whats = "")
        {
            Retornor retorno = new Retornor();

            string itemname = dados.itemname;
            string dashid = dados.dashid;
            // Session values win; each falls back to the matching body field only when the session
            // value is null or empty, so the request also works without a session.
            string modulo = Session("modulo");
            string lempresa = Session("lempresa");
            string login = Session("login");
            string whatsapp = Session("whatsapp");


            if (string.IsNullOrEmpty(modulo))
            {
                modulo = dados.modulo;
            }
            if (string.IsNullOrEmpty(lempresa))
            {
                lempresa = dados.lempresa;
            }
            if (string.IsNullOrEmpty(login))
            {
                login = dados.login;
            }
            if (string.IsNullOrEmpty(whatsapp))
            {
                whatsapp = dados.whatsapp;
            }

            //carregar prompt personalizado de acordo com modulo e dash e itemname
            string baseIntranet = mpath("") + "/intranet";
            // modulo comes from the caller, so the folder is checked against baseIntranet before
            // it is created or read; a path outside the base yields no prompt rather than an
            // error.
            string udir = baseIntranet + "/" + modulo + "/prompts";
            bool udirValido = CaminhoDentroDaBase(baseIntranet, udir);
            if (udirValido && !Directory.Exists(udir))
            {
                Directory.CreateDirectory(udir);
            }

            // The pattern is dashid_itemname.prompt, e.g. dashid "d7" and itemname "Vendas" give
            // d7_Vendas.prompt. The second check keeps a dashid or itemname containing "../" from
            // leaving the prompts folder.
            string file = udir + "/" + dashid + "_" + itemname + ".prompt";
            string prompt = "";
            string s = "";
            string s2 = "";
            int n = 0;
            if (udirValido && CaminhoDentroDaBase(udir, file) && System.IO.File.Exists(file))
            {
                StreamReader stream_reader = new StreamReader(file, System.Text.Encoding.UTF8);
                // Lines are rejoined with CRLF, but a separator is added only once prompt is
                // non-empty, so leading blank lines vanish: lines "", "a" give "a".
                while (stream_reader.Peek() != -1)
                {
                    if (!string.IsNullOrEmpty(prompt))
                    {
                        prompt += "\r\n";
                    }
                    prompt = prompt + stream_reader.ReadLine();
                }
                stream_reader.Close();

            }

            string arquivopdf = "";
            // Only the last line survives the loop, so a file with lines "a.pdf" and "b.pdf"
            // yields "b.pdf"; an empty or missing file leaves arquivopdf "".
            file = udir + "/" + dashid + "_" + itemname + "_arquivopdf.prompt";
            if (udirValido && CaminhoDentroDaBase(udir, file) && System.IO.File.Exists(file))
            {
                StreamReader stream_reader = new StreamReader(file, System.Text.Encoding.UTF8);
                while (stream_reader.Peek() != -1)
                {
                    arquivopdf = stream_reader.ReadLine();
                }
                stream_reader.Close();
            }

            //prompts para dentro da dashboard no js
            string userdir = mpathr() + "/" + lempresa + "/intranet/" + modulo + "/prompts";
            bool userdirValido = CaminhoDentroDaBase(mpathr(), userdir);
            if (userdirValido && !Directory.Exists(userdir))
            {
                Directory.CreateDirectory(userdir);
            }
            string userfile = userdir + "/prompts_" + modulo + "_" + dashid + ".txt";

            if (userdirValido && CaminhoDentroDaBase(userdir, userfile) && System.IO.File.Exists(userfile))
            {
                string[] lines = System.IO.File.ReadAllLines(userfile);
                bool tempvalor = true;

                // Blank lines are skipped; every other line must contain a '|' because index 1 of
                // the split is read, and any text after a second '|' is dropped.
                for (int ind = 0; ind <= lines.Length - 1; ind++)
                {
                    if (lines[ind].Trim() != "")
                    {
                        string label = lines[ind].Split("|")[0].Trim();
                        string txt = lines[ind].Split("|")[1].Trim();


                        // With an item name, only lines whose text part equals itemname are kept
                        // (titgrafico is the same field as txt); without one, every line is kept.
                        if (itemname != null && itemname != "")
                        {
                            string titgrafico = lines[ind].Split("|")[1].Trim();

                            if (itemname == titgrafico)
                            {
                                // tempvalor puts the "Escolha uma opção" heading once, before the
                                // first kept suggestion, and leaves it out when nothing matches.
                                if (tempvalor == true)
                                {
                                    tempvalor = false;
                                    s += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-bottom: 4px;'>🧭 Escolha uma opção <span style='font-size: 12px;'>(clique no link!)</span></div>";
                                }

                                s = s + "<a href='#' class='prompt-link' style='font-size: 12px;' onclick='usarPrompt(\"" + label + "\", \"" + txt + "\")'>" + label + "</a><br/>";

                                // s2 is the plain numbered form, e.g. "1. Total vendas" then "2.
                                // Margem", with no links.
                                n = n + 1;
                                s2 = s2 + n.ToString() + ". " + label + Environment.NewLine;
                                listaprompts.Add(label + "|" + txt);
                               
                            }

                        }
                        else
                        {
                            if (tempvalor == true)
                            {
                                tempvalor = false;
                                s += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-bottom: 4px;'>🧭 Escolha uma opção <span style='font-size: 12px;'>(clique no link!)</span></div>";
                            }

                            s = s + "<a href='#' class='prompt-link' style='font-size: 12px;' onclick='usarPrompt(\"" + label + "\", \"" + txt + "\")'>" + label + "</a><br/>";
                            n = n + 1;
                            s2 = s2 + n.ToString() + ". " + label + Environment.NewLine;
                            listaprompts.Add(label + "|" + txt);
                        }


                    }
                }

                // With no WhatsApp number, login becomes the key for the history query below;
                // wprompts is filled only when a number exists.
                if (string.IsNullOrEmpty(whatsapp))
                {
                    whatsapp = login;

                }
                else
                {
                    retorno.prompts = s; //sugestões de perguntas para o usuário
                    retorno.wprompts = s2;//sugestões de perguntas para o usuário apenas o texto sem link
                }
            }

            // History keys are "prompt_" plus the number; single quotes are doubled before the
            // value enters the LIKE literal, and a null or empty number gives the pattern
            // 'prompt_%'. Only the three newest rows by data are read.
            string sql = "Select dados, outro from whatsapp where chave like ('prompt_" + (whatsapp ?? "").Replace("'", "''") + "%') order by data desc limit 3";
            // A null table is treated like one with no rows, so the history heading appears only
            // when rows exist.
            DataTable dts = ExecutaSQLDataTable(sql, fconexaowhats(), "sqlite");

            if (dts != null)
                if (dts.Rows.Count > 0)
                {
                    s += "<div style='font-size: 14px; font-weight: bold; color: #444; margin-top: 6px; margin-bottom: 3px;'>📜 Histórico</div>";

                    for (int i = 0; i <= dts.Rows.Count - 1; i++)
                    {
                        string valor = snull(dts.Rows[i]["dados"], "");
                        string resposta = snull(dts.Rows[i]["outro"], "");
                        // Stored text is JavaScript-escaped and then HTML-escaped because it sits
                        // in a JS string inside an HTML attribute; these links pass a third
                        // argument 'nao' that the suggestion links above do not.
                        s = s + "<a href='#' class='prompt-link' style='font-size: 12px;' onclick=\"usarPrompt('" + WebUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(valor)) + "','" + WebUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(resposta)) + "','nao')\">" + WebUtility.HtmlEncode(valor) + "</a><br/><br/>";

                    }
                }

            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(prompt)) || !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(s)))
            {
                retorno.status = true;
            }
            else
            {
                retorno.status = false;
            }


            // ocultarlivre is set only when the module setting reads exactly "true"; otherwise it
            // keeps its default.
            if (readap("ocultarlivre", modulo) == "true")
            {
                retorno.ocultarlivre = "true";
            }


            retorno.arquivopdf = arquivopdf; ///apenas para IA
            // s now also holds the history block and replaces any value set in the whatsapp branch
            // above.
            retorno.prompts = s; //sugestões de perguntas para o usuário no js
            retorno.result = prompt; //mensagem para a IA carregar com contexto personalizado do modulo e dash e itemname, via apresentacao ou chat

            return retorno;
        }

        /// <summary>
        /// True only when caminho resolves strictly inside baseDir, ignoring case. The trailing
        /// separator stops prefix matches: base "/data/intranet" accepts "/data/intranet/x" but not
        /// "/data/intranetx". ".." segments are resolved first, so "/data/intranet/../etc" fails.
        /// The base itself is not inside it, and an empty or invalid path makes GetFullPath throw,
        /// which yields false.
        /// </summary>
        private static bool CaminhoDentroDaBase(string baseDir, string caminho)
        {
            try
            {
                string raiz = System.IO.Path.GetFullPath(baseDir ?? "").TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string completo = System.IO.Path.GetFullPath(caminho ?? "");
                return completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds
        /// mpathr()/{lempresa}/intranet/{modulo}/formatacoes/{dashboardId}/insightia_instrucoes[_{item}].memo.
        /// dashboardId and itemName must be bare names: Path.GetFileName turns "a/b" into "b", and
        /// that mismatch throws ArgumentException. The folder is created on every call, reads
        /// included.
        /// </summary>
        private string CaminhoInstrucoesInsightIA(string dashboardId, string itemName = null)
        {
            string pasta = System.IO.Path.GetFileName(dashboardId ?? "");
            if (string.IsNullOrWhiteSpace(pasta) || pasta != dashboardId)
            {
                throw new ArgumentException("Dashboard inválido.");
            }

            string diretorio = System.IO.Path.Combine(mpathr(), Session("lempresa"), "intranet", Session("modulo"), "formatacoes", pasta);
            Directory.CreateDirectory(diretorio);

            string sufixo = "";
            if (!string.IsNullOrWhiteSpace(itemName))
            {
                string item = System.IO.Path.GetFileName(itemName);
                if (item != itemName)
                {
                    throw new ArgumentException("Insight inválido.");
                }

                sufixo = "_" + item;
            }

            return System.IO.Path.Combine(diretorio, "insightia_instrucoes" + sufixo + ".memo");
        }

        /// <summary>
        /// Item instructions come first, then the dashboard-wide file when the item file is absent;
        /// e.g. item "Vendas" without insightia_instrucoes_Vendas.memo reads
        /// insightia_instrucoes.memo. A blank dashboard id or no file gives "" instead of an
        /// exception.
        /// </summary>
        private string LerInstrucoesInsightIA(string dashboardId, string itemName = null)
        {
            if (string.IsNullOrWhiteSpace(dashboardId))
            {
                return "";
            }

            string caminho = CaminhoInstrucoesInsightIA(dashboardId, itemName);
            if (!System.IO.File.Exists(caminho) && !string.IsNullOrWhiteSpace(itemName))
            {
                caminho = CaminhoInstrucoesInsightIA(dashboardId);
            }

            if (!System.IO.File.Exists(caminho))
            {
                return "";
            }

            return System.IO.File.ReadAllText(caminho, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// The config sits beside the instructions as insightia_{item}.json; here the item name is
        /// required, so a blank or path-like item throws ArgumentException.
        /// </summary>
        private string CaminhoConfigInsightIA(string dashboardId, string itemName)
        {
            string item = System.IO.Path.GetFileName(itemName ?? "");
            if (string.IsNullOrWhiteSpace(item) || item != itemName)
            {
                throw new ArgumentException("Insight inválido.");
            }

            string diretorio = System.IO.Path.GetDirectoryName(CaminhoInstrucoesInsightIA(dashboardId));
            return System.IO.Path.Combine(diretorio, "insightia_" + item + ".json");
        }

        /// <summary>
        /// Missing ids or a missing file give an empty config, so the first upload can start from
        /// it; a file holding JSON null does too. Invalid JSON raises a Newtonsoft exception, which
        /// is not an ArgumentException and so is not turned into a 400.
        /// </summary>
        private InsightIAConfig LerConfigInsightIA(string dashboardId, string itemName)
        {
            if (string.IsNullOrWhiteSpace(dashboardId) || string.IsNullOrWhiteSpace(itemName))
            {
                return new InsightIAConfig();
            }

            string caminho = CaminhoConfigInsightIA(dashboardId, itemName);
            if (!System.IO.File.Exists(caminho))
            {
                return new InsightIAConfig();
            }

            return Newtonsoft.Json.JsonConvert.DeserializeObject<InsightIAConfig>(System.IO.File.ReadAllText(caminho, System.Text.Encoding.UTF8)) ?? new InsightIAConfig();
        }

        /// <summary>
        /// No adm check is made here; bad ids give 400 with the ArgumentException message.
        /// </summary>
        [HttpPost]
        public IActionResult CarregarInstrucoesInsightIA([FromBody] InstrucoesInsightIARequest request)
        {
            try
            {
                return Ok(new RespostaInstrucoes<string>(LerInstrucoesInsightIA(request?.dashboardId, request?.itemName)));
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new RespostaErro<string>(ex.Message));
            }
        }

        /// <summary>
        /// Only sessions whose adm is "sim" may write. Text is trimmed, and missing text stores an
        /// empty file, which LerInstrucoesInsightIA then returns as "" without falling back to the
        /// dashboard-wide file.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarInstrucoesInsightIA([FromBody] InstrucoesInsightIARequest request)
        {
            if (Session("adm") != "sim")
            {
                return StatusCode(403, new RespostaErro<string>("Apenas administradores podem alterar as instruções."));
            }

            try
            {
                string caminho = CaminhoInstrucoesInsightIA(request?.dashboardId, request?.itemName);
                System.IO.File.WriteAllText(caminho, request?.instrucoes?.Trim() ?? "", System.Text.Encoding.UTF8);
                return Ok(new RespostaOk<bool>(true));
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new RespostaErro<string>(ex.Message));
            }
        }

        /// <summary>
        /// Returns the config object itself, empty when nothing has been saved.
        /// </summary>
        [HttpPost]
        public IActionResult CarregarConfigInsightIA([FromBody] InstrucoesInsightIARequest request)
        {
            try
            {
                return Ok(LerConfigInsightIA(request?.dashboardId, request?.itemName));
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new RespostaErro<string>(ex.Message));
            }
        }

        /// <summary>
        /// Admin-only upload of a reference file for one dashboard item. The extension is
        /// whitelisted and the file is stored under mpath("")/upload as insight_ plus 32 hex digits
        /// plus the extension, so the client's name never forms the path. The original name is kept
        /// only as nome in the config, which is rewritten and returned.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> UploadArquivoInsightIA([FromForm] IFormFile file, [FromForm] string dashboardId, [FromForm] string itemName)
        {
            if (Session("adm") != "sim") return StatusCode(403);
            if (file == null || file.Length == 0) return BadRequest(new RespostaErro<string>("Arquivo não enviado."));

            var permitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".xlsx", ".csv", ".docx", ".txt" };
            string extensao = System.IO.Path.GetExtension(file.FileName);
            // The comparison ignores case, so "relatorio.PDF" passes and is saved with ".pdf";
            // names without an extension give "" and are refused.
            if (!permitidos.Contains(extensao)) return BadRequest(new RespostaErro<string>("Tipo de arquivo não permitido."));

            try
            {
                var config = LerConfigInsightIA(dashboardId, itemName);
                string id = "insight_" + Guid.NewGuid().ToString("N") + extensao.ToLowerInvariant();
                string dir = System.IO.Path.Combine(mpath(""), "upload");
                Directory.CreateDirectory(dir);
                // The file is written before the config is saved; the config's id is the only link
                // back to the stored file.
                using (var stream = System.IO.File.Create(System.IO.Path.Combine(dir, id))) await file.CopyToAsync(stream);
                config.arquivos.Add(new InsightIAArquivo { id = id, nome = System.IO.Path.GetFileName(file.FileName) });
                System.IO.File.WriteAllText(CaminhoConfigInsightIA(dashboardId, itemName), Newtonsoft.Json.JsonConvert.SerializeObject(config), System.Text.Encoding.UTF8);
                return Ok(config);
            }
            catch (ArgumentException ex) { return BadRequest(new RespostaErro<string>(ex.Message)); }
        }

        /// <summary>
        /// Removes one file by its id; an unknown id changes nothing and returns the current
        /// config. GetFileName on the stored id keeps the delete inside the upload folder.
        /// </summary>
        [HttpPost]
        public IActionResult ExcluirArquivoInsightIA([FromBody] ExcluirArquivoInsightIARequest request)
        {
            if (Session("adm") != "sim") return StatusCode(403);
            try
            {
                var config = LerConfigInsightIA(request?.dashboardId, request?.itemName);
                var item = config.arquivos.FirstOrDefault(x => x.id == request?.arquivoId);
                if (item != null)
                {
                    config.arquivos.Remove(item);
                    string arquivo = System.IO.Path.Combine(mpath(""), "upload", System.IO.Path.GetFileName(item.id));
                    if (System.IO.File.Exists(arquivo)) System.IO.File.Delete(arquivo);
                    System.IO.File.WriteAllText(CaminhoConfigInsightIA(request.dashboardId, request.itemName), Newtonsoft.Json.JsonConvert.SerializeObject(config), System.Text.Encoding.UTF8);
                }
                return Ok(config);
            }
            catch (ArgumentException ex) { return BadRequest(new RespostaErro<string>(ex.Message)); }
        }

        /// <summary>
        /// Deletes every listed file, then empties and saves the list; files already gone are
        /// skipped by the Exists check.
        /// </summary>
        [HttpPost]
        public IActionResult LimparArquivosInsightIA([FromBody] InstrucoesInsightIARequest request)
        {
            if (Session("adm") != "sim") return StatusCode(403);
            try
            {
                var config = LerConfigInsightIA(request?.dashboardId, request?.itemName);
                foreach (var item in config.arquivos)
                {
                    string arquivo = System.IO.Path.Combine(mpath(""), "upload", System.IO.Path.GetFileName(item.id));
                    if (System.IO.File.Exists(arquivo)) System.IO.File.Delete(arquivo);
                }
                config.arquivos.Clear();
                System.IO.File.WriteAllText(CaminhoConfigInsightIA(request.dashboardId, request.itemName), Newtonsoft.Json.JsonConvert.SerializeObject(config), System.Text.Encoding.UTF8);
                return Ok(config);
            }
            catch (ArgumentException ex) { return BadRequest(new RespostaErro<string>(ex.Message)); }
        }

        /// <summary>
        /// Finds the ticket SQLite file: the config.ini key contratosRecorrentesDb first, with
        /// relative values resolved against mpathr(); then a search upward from mpathr() for
        /// ContratosRecorrentes/App_Data/contratos-recorrentes.db; then a fixed sibling source
        /// path, returned even if it does not exist.
        /// </summary>
        private string ObterCaminhoBaseTicketsSuporteIA()
        {
            string configurado = snull(cread(mpathr() + "/config.ini", "contratosRecorrentesDb", "", 0), "");
            if (!string.IsNullOrWhiteSpace(configurado))
            {
                if (!System.IO.Path.IsPathRooted(configurado))
                {
                    return System.IO.Path.GetFullPath(System.IO.Path.Combine(mpathr(), configurado));
                }

                return configurado;
            }

            System.IO.DirectoryInfo? diretorio = new DirectoryInfo(System.IO.Path.GetFullPath(mpathr()));
            // nivel runs 0 to 5, so mpathr() and up to five parents are tried; the loop ends early
            // at the root, where Parent is null.
            for (int nivel = 0; diretorio is not null && nivel < 6; nivel++, diretorio = diretorio.Parent)
            {
                string candidato = System.IO.Path.Combine(
                    diretorio.FullName,
                    "ContratosRecorrentes",
                    "App_Data",
                    "contratos-recorrentes.db");

                if (System.IO.File.Exists(candidato))
                    return candidato;
            }

            return System.IO.Path.GetFullPath(System.IO.Path.Combine(
                mpathr(),
                "..",
                "ContratosRecorrentes",
                "src",
                "ContratosRecorrentes.Web",
                "App_Data",
                "contratos-recorrentes.db"));
        }

        /// <summary>
        /// Null becomes "" and whitespace is trimmed before cutting, e.g. ("  abcdef ", 3) gives
        /// "abc".
        /// </summary>
        private static string TruncarCampoTicket(string? valor, int maximo)
        {
            string texto = (valor ?? "").Trim();
            return texto.Length <= maximo ? texto : texto.Substring(0, maximo);
        }

        /// <summary>
        /// Produces the spellings under which a stored number may match: digits only, with and
        /// without a leading 55, and with and without a '9' at index 2. E.g. "+55 (11) 98765-4321"
        /// gives 5511987654321, 11987654321, 1187654321 and 551187654321. At most four distinct
        /// values result, one per query placeholder; an empty number still yields the single value
        /// "55".
        /// </summary>
        private static HashSet<string> VariantesTelefoneTicket(string? numero)
        {
            string digitos = System.Text.RegularExpressions.Regex.Replace(numero ?? "", @"\D", "");
            HashSet<string> variantes = new(StringComparer.Ordinal);
            void Adicionar(string? valor)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                    variantes.Add(valor);
            }

            Adicionar(digitos);

            // Only numbers of 12 or more digits that start with 55 lose the prefix, so an 11-digit
            // number starting with 55 is kept whole.
            string base11Ou10 = digitos.StartsWith("55", StringComparison.Ordinal) && digitos.Length >= 12
                ? digitos.Substring(2)
                : digitos;

            Adicionar(base11Ou10);
            Adicionar("55" + base11Ou10);

            // An 11-digit base with '9' at index 2 also gets the form without it; a 10-digit base
            // gets '9' inserted there, e.g. 1187654321 gives 11987654321.
            if (base11Ou10.Length == 11 && base11Ou10[2] == '9')
            {
                string semNono = base11Ou10.Substring(0, 2) + base11Ou10.Substring(3);
                Adicionar(semNono);
                Adicionar("55" + semNono);
            }
            else if (base11Ou10.Length == 10)
            {
                string comNono = base11Ou10.Substring(0, 2) + "9" + base11Ou10.Substring(2);
                Adicionar(comNono);
                Adicionar("55" + comNono);
            }

            return variantes;
        }

        /// <summary>
        /// Inserts a support ticket for the caller's WhatsApp number into the ticket database.
        /// Every exception, including one from a null request or a missing database, is caught and
        /// only written to debug output, so a ticket failure does not stop GerarIASaude. Company,
        /// agent and condominium ids are looked up from the number; a failed lookup keeps the
        /// default or NULL.
        /// </summary>
        private async Task RegistrarTicketSuporteIAAsync(GerarSaudeIARequest requestx)
        {
            try
            {
                // Callers set ignorarTicketSuporte to skip the ticket entirely.
                if (requestx.ignorarTicketSuporte)
                    return;

                string whatsapp = Session("whatsapp");
                // The form value is the fallback; GerarIASaude copies requestx.whatsapp into the
                // form for this.
                if (string.IsNullOrWhiteSpace(whatsapp))
                    whatsapp = snull(Request.Form["whatsapp"], "");

                HashSet<string> variantesTelefone = VariantesTelefoneTicket(whatsapp);
                if (variantesTelefone.Count == 0)
                    return;

                string registroId = System.Guid.NewGuid().ToString("N");
                using var conexao = new SQLiteConnection($"Data Source={ObterCaminhoBaseTicketsSuporteIA()}");
                await conexao.OpenAsync();

                // The default company id is 2 when the session empresa is "suporte" in any case
                // and 1 otherwise; an active access row for the number overrides it.
                long empresaId = TruncarCampoTicket(Session("empresa"), 50).Equals("suporte", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                long? agenteId = null;
                string canal = TruncarCampoTicket(Session("canal"), 30);
                if (string.IsNullOrWhiteSpace(canal))
                    canal = "API";

                using (var comandoAcesso = conexao.CreateCommand())
                {
                    // Only active, unexpired rows match, with ExpiraEm compared in local time; the
                    // newest AcessoId wins when several match.
                    comandoAcesso.CommandText = @"
SELECT EmpresaId, AgenteId
FROM AcessosPorWhatsApp
WHERE Ativo = 1
  AND (ExpiraEm IS NULL OR datetime(ExpiraEm) > datetime('now', 'localtime'))
  AND NumeroWhatsApp IN ($n1,$n2,$n3,$n4)
ORDER BY AcessoId DESC
LIMIT 1;";

                    int indice = 1;
                    // Variants fill $n1 onward in the set's enumeration order.
                    foreach (string variante in variantesTelefone.Take(4))
                        comandoAcesso.Parameters.AddWithValue($"$n{indice++}", variante);

                    using var leitor = await comandoAcesso.ExecuteReaderAsync();
                    if (await leitor.ReadAsync())
                    {
                        empresaId = leitor.GetInt64(0);
                        // A NULL AgenteId leaves agenteId null, which skips the agent-condominium
                        // lookup.
                        agenteId = leitor.IsDBNull(1) ? null : leitor.GetInt64(1);
                    }
                }

                string? condominioId = null;
                if (agenteId is not null)
                {
                    using var comandoCondominio = conexao.CreateCommand();
                    // The principal condominium wins because CondominioPrincipal sorts descending.
                    comandoCondominio.CommandText = @"
SELECT CondominioId
FROM AgentesCondominios
WHERE AgenteId = $agenteId AND EmpresaId = $empresaId AND Ativo = 1
ORDER BY CondominioPrincipal DESC
LIMIT 1;";
                    comandoCondominio.Parameters.AddWithValue("$agenteId", agenteId.Value);
                    comandoCondominio.Parameters.AddWithValue("$empresaId", empresaId);
                    condominioId = (await comandoCondominio.ExecuteScalarAsync())?.ToString();
                }

                // Also runs when the agent has no active condominium: the number is looked up as
                // an active broker of the same company, taking the lowest CondominioId.
                if (string.IsNullOrWhiteSpace(condominioId))
                {
                    using var comandoCorretor = conexao.CreateCommand();
                    comandoCorretor.CommandText = @"
SELECT CondominioId
FROM CorretoresImobiliarias
WHERE Ativo = 1
  AND EmpresaId = $empresaId
  AND NumeroWhatsApp IN ($n1,$n2,$n3,$n4)
ORDER BY CondominioId
LIMIT 1;";
                    comandoCorretor.Parameters.AddWithValue("$empresaId", empresaId);

                    int indice = 1;
                    foreach (string variante in variantesTelefone.Take(4))
                        comandoCorretor.Parameters.AddWithValue($"$n{indice++}", variante);

                    condominioId = (await comandoCorretor.ExecuteScalarAsync())?.ToString();
                }

                // The title is cut to 280 characters and the subject below to 200; narrative and
                // suggestion to 4000.
                string titulo = TruncarCampoTicket(requestx.descricaoProblema, 280);
                string descricao = TruncarCampoTicket(requestx.narrativa, 4000);
                string sugestao = TruncarCampoTicket(requestx.iaSaudeAppend, 4000);

                using var comandoTicket = conexao.CreateCommand();
                // Values are positional, so a column that is added or moved needs its value moved
                // too. $descricao fills both JanelaSemantica and EntendimentoIA, and $sugestao is
                // reused for several columns.
                comandoTicket.CommandText = @"
INSERT INTO SuporteTickets (
    SuporteTicketId, EmpresaId, AgenteId, CondominioId, ChamadoEspecificoId,
    WhatsApp, NomeContato, Canal, Departamento, Assunto, Mensagem, JanelaSemantica,
    Status, Prioridade, NecessitaAtendimentoHumano, CriadoEm, RecebidoEm,
    UltimaAtualizacaoEm, Origem, ChamadoId, TipoContato, CategoriaAtendimento,
    Autonomia, SelecaoJanelaJson, IntencaoIA, TituloSugerido, EntendimentoIA,
    SugestaoAutomatizacao, PersonalizacaoErro, ControleStatus, ControlePrioridade,
    MotivoAtualizacaoTicket, DispensandoRegistroChamado, RespostaEnviada,
    EnviandoResposta, QuantidadeTentativaResposta, UltimoEnvioRespostaEm,
    UltimaTentativaRespostaEm, ErroEnvioResposta, ControlesAtualizadosEm,
    UtilizadaRespostaGeradaIA, ChamarAutomatizadorEm, PendenciaAutomatizacao,
    AutomatizacaoCriada, ReferenciaAutomatizacao, JanelaMensagensEnviadaEm,
    EncerramentoAgendadoEm, ChamarGestaoPendenciasEm, AutonomiaGestaoPendencias,
    ResumoGestaoPendencias, TokensGestaoPendencias, AtualizarAoEncerrarDiaSemanaAtual,
    DescricaoCorrecaoAtualizacaoChamado, TextoCabServicoGeradoIa, ChaveTempoServico,
    ResumoGeradoIa, GeradoIaEm, FlagGeradoIa, DevolutivoAguardandoAutorizacao,
    DevolutivoConteudo, DevolutivoEnviadoEm, DevolutivoChaveCondominio,
    ConfirmacaoEncerramentoRegistrada, MensagemConfirmacaoEncerramento,
    ResultadoConfirmacaoEncerramento, ChaveDiaEncerramento, QuantidadeEncerramentosDia,
    ConfirmacaoEncerramentoEm, ResumoAtualizadoIA, PromptAtualizacaoChamado,
    FeedbackAtualizacaoIA, RetornosAtualizacaoSolicitada, FollowUpGestaoAtivo,
    MonitorandoAtualizacaoIA, AcaoPendenteId, OrigemAcaoPendenteId, DataHoraServicoIA,
    ConversaFinalizada, SugestaoIA
)
VALUES (
    $id, $empresaId, $agenteId, $condominioId, NULL,
    $whatsapp, NULL, $canal, 'Desenvolvimento', $assunto, $mensagem, $descricao,
    'Novo', 'Media', 0, datetime('now'), datetime('now'),
    datetime('now'), 'iasaude.desenvolvimento', NULL, NULL, NULL, 0,
    '{""criadoPor"":""iasaude.desenvolvimento""}', 'desenvolvimento', $titulo, $descricao,
    $sugestao, 0, 'Novo', 'Media', '', 0, 0, 0, 0, NULL, NULL, NULL, NULL, 0,
    NULL, 0, '', NULL, 'iasaude.desenvolvimento', '', '{}', 0, '', NULL, 0, '', '', '', '', '',
    '', '', '', '', 0, NULL, '', '',
    '', 0, $sugestao, 0, NULL, 0,
    100, 0, '0', 0, $sugestao, NULL, NULL, 0
);";
                // Ids look like iasaude_ followed by 32 hex digits.
                comandoTicket.Parameters.AddWithValue("$id", "iasaude_" + registroId);
                comandoTicket.Parameters.AddWithValue("$empresaId", empresaId);
                // A missing agent or condominium is bound as DBNull and stored as NULL.
                comandoTicket.Parameters.AddWithValue("$agenteId", (object?)agenteId ?? DBNull.Value);
                comandoTicket.Parameters.AddWithValue("$condominioId", (object?)condominioId ?? DBNull.Value);
                comandoTicket.Parameters.AddWithValue("$whatsapp", TruncarCampoTicket(whatsapp, 50));
                comandoTicket.Parameters.AddWithValue("$canal", canal);
                comandoTicket.Parameters.AddWithValue("$assunto", TruncarCampoTicket(requestx.descricaoProblema, 200));
                comandoTicket.Parameters.AddWithValue("$mensagem", TruncarCampoTicket(requestx.narrativa, 4000));
                comandoTicket.Parameters.AddWithValue("$titulo", titulo);
                comandoTicket.Parameters.AddWithValue("$descricao", descricao);
                comandoTicket.Parameters.AddWithValue("$sugestao", sugestao);

                await comandoTicket.ExecuteNonQueryAsync();
            }
            catch (Exception erro)
            {
                Debug.WriteLine("Falha ao registrar ticket do IA Saúde: " + erro.Message);
            }
        }

        /// <summary>
        /// Support window entry point. Copies request values into the controller's modulo and
        /// lempresa and into Request.Form, then either delegates to Ai when tp is set, or registers
        /// a ticket and asks AcessarIA for a JSON answer. Success returns status, a fixed
        /// confirmation message and the parsed JSON; a failure in that path is mailed through
        /// Sendoutlook and answered with a generic 400.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GerarIASaude([FromBody] GerarSaudeIARequest requestx)
        {
            
            if(requestx != null)
            {
                if(requestx.modulo != null)
                {
                    modulo = requestx.modulo;
                }

                if (requestx.lempresa != null)
                {
                    lempresa = requestx.lempresa;
                }

                // In ASP.NET Core, reading Request.Form on a non-form request throws
                // InvalidOperationException, so an empty form is installed first and the fields
                // below can then be read and merged.
                if (Request != null && !Request.HasFormContentType)
                {
                    Request.Form = new FormCollection(new Dictionary<string, StringValues>());
                }

                // Each field is copied only when the form lacks it, so posted form values win over
                // the JSON body; every copy rebuilds the form with the new key added.
                if (requestx.login != null && string.IsNullOrEmpty(Request.Form["login"]))
                {
                    Request.Form = new FormCollection(new Dictionary<string, StringValues>(Request.Form) { ["login"] = requestx.login });
                }

                if (requestx.whatsapp != null && string.IsNullOrEmpty(Request.Form["whatsapp"]))
                {
                    Request.Form = new FormCollection(new Dictionary<string, StringValues>(Request.Form) { ["whatsapp"] = requestx.whatsapp });
                }

                if (requestx.dashid != null && string.IsNullOrEmpty(Request.Form["dashid"]))
                {
                    Request.Form = new FormCollection(new Dictionary<string, StringValues>(Request.Form) { ["dashid"] = requestx.dashid });
                }
                
            }

            // With tp set, the ticket and JSON parsing are skipped; ok is true when Ai's result
            // has no erro property. This path is outside the try, so its exceptions are not caught
            // here.
            if (!string.IsNullOrEmpty(requestx?.tp))
            {
                var respostaAi = JObject.FromObject(((JsonResult)await Ai(requestx)).Value);
                return Ok(new { message = (string)respostaAi["message"], ok = respostaAi["erro"] == null });
            }

            try
            {

                // Registered before the AI call, so the ticket exists even when the AI fails.
                await RegistrarTicketSuporteIAAsync(requestx);

                // The prompt is instructions, iaSaudeAppend, a space and the narrative joined
                // directly, e.g. "Classifique:", "" and "tela não abre" give "Classifique: tela
                // não abre".
                var acesso = await AcessarIA(null, requestx.instrucoes + requestx.iaSaudeAppend + " " + requestx.narrativa, null, "", false, false, null, null, null, true);

                if (!(acesso is JsonResult))
                {
                    return BadRequest(new RespostaErro<string>("Resposta inválida da IA."));
                }
                var acessojsonres= acesso as JsonResult;
                if (acessojsonres.Value == null) { return BadRequest(new RespostaErro<string>("Resposta inválida da IA.")); }
                // ExtrairObjetoJsonRespostaIA throws when the reply has no brace pair, which lands
                // in the catch below.
                var jsonContent = ExtrairObjetoJsonRespostaIA(((dynamic)acessojsonres.Value).message);

                // Converter o JSON em um objeto
                var responseObject = System.Text.Json.JsonDocument.Parse(JsonConvert.DeserializeObject(jsonContent).ToString()).RootElement;

                return Ok(new Dictionary<string, object>
                {
                    { "status", true },
                    { "message", "Solicitação criada com sucesso. Acompanhe a Janela de Chat na Tela onde você nos acionou.<br>Deseja Saber o número deste Ticket de Atendimento?" },
                    { "jsonContent", responseObject },
                    { "ok", true }
                });

            }
            catch (Exception ex)
            {
                // The subject carries the exception text; the body has user, module and the error
                // line.
                Sendoutlook(Session("login"), "Erro IA Saúde na janela Atualizar DashFast. Erro:" + ex.Message, "Usuario:" + Session("login") + "\r\nModulo: " + modulo + "\r\nLinha: " + ObterNumeroDaLinhaDoErro(ex));

                return BadRequest(new RespostaErro<string>("Ocorreu um erro ao processar o pedido."));
            }
        }

        /// <summary>
        /// Turns an AI error into a user message. Blank gives a generic failure; "rate limit"
        /// together with "tokens per min" or "TPM" gives the per-minute volume message; other rate
        /// limits give the retry message; anything else is returned unchanged. E.g. "Rate limit
        /// reached ... TPM" maps to the volume text.
        /// </summary>
        private string CriarMensagemErroApresentacao(string mensagem)
        {
            if (string.IsNullOrWhiteSpace(mensagem))
            {
                return "Não foi possível gerar a apresentação.";
            }

            if (mensagem.Contains("rate limit", StringComparison.OrdinalIgnoreCase))
            {
                if (mensagem.Contains("tokens per min", StringComparison.OrdinalIgnoreCase)
                    || mensagem.Contains("TPM", StringComparison.OrdinalIgnoreCase))
                {
                    return "O volume de dados ultrapassou o limite de processamento por minuto do modelo de IA. Aguarde o limite ser renovado e tente novamente. Se o problema continuar, solicite ao administrador o aumento do limite TPM do projeto.";
                }

                return "O serviço de IA atingiu o limite temporário de requisições. Aguarde alguns instantes e tente novamente.";
            }

            return mensagem;
        }

        /// <summary>
        /// Loads the text of a presentation's reference file from mpathr()/{lempresa}/upload.
        /// Path.GetFileName drops any folder part, so "x/y/rel.pdf" reads rel.pdf. A blank name or
        /// missing file gives "".
        /// </summary>
        private async Task<string> ObterConteudoArquivoApresentacao(string arquivopdf)
        {
            if (string.IsNullOrWhiteSpace(arquivopdf))
            {
                return "";
            }

            string nomeArquivo = Path.GetFileName(arquivopdf);
            string caminhoArquivo = Path.Combine(mpathr(), Session("lempresa"), "upload", nomeArquivo);

            if (!System.IO.File.Exists(caminhoArquivo))
            {
                return "";
            }

            string extensao = Path.GetExtension(caminhoArquivo).ToLowerInvariant();
            string conteudo = "";

            // Types are detected by substring of the stored name, not by extensao, and each later
            // match overwrites conteudo; "dados.pdf.csv" matches .pdf and .csv and ends as the raw
            // CSV text. Names with none of these give "".
            if (arquivopdf.IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string textoPdf = await ExtrairTextoPdfComFallbackAsync(caminhoArquivo);
                conteudo = textoPdf;
            }

            if (arquivopdf.IndexOf(".csv", StringComparison.OrdinalIgnoreCase) >= 0 || arquivopdf.IndexOf(".txt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string textt = await System.IO.File.ReadAllTextAsync(caminhoArquivo);
                conteudo = textt;
            }

            if (arquivopdf.IndexOf(".xlsx", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string textt = await ExcelToTextAsync(caminhoArquivo);
                conteudo = textt;
            }



            if (arquivopdf.IndexOf(".docx", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Opened read-only; InnerText joins the body's text without paragraph breaks.
                using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(caminhoArquivo, false))
                {
                    var body = wordDoc.MainDocumentPart.Document.Body;
                    conteudo = body.InnerText;
                }
            }

            return conteudo;
        }

        /// <summary>
        /// Pulls the JSON object out of an AI reply wrapped in HTML, markdown fences or a JSON
        /// string: it HTML-decodes, turns br tags into newlines, strips tags, removes ``` and
        /// ```json markers, unwraps a quoted string, then cuts from the first '{' to the last '}'.
        /// E.g. &lt;p&gt;```json {"a":1} ```&lt;/p&gt; gives {"a":1}. Without a brace pair it
        /// throws with the first 700 characters of the cleaned text.
        /// </summary>
        internal static string ExtrairObjetoJsonRespostaIA(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                throw new Exception("A IA retornou uma resposta vazia.");
            }

            string limpo = texto.Trim();
            // Decoding first means encoded tags such as &lt;br&gt; become real tags and are
            // removed by the steps below.
            limpo = WebUtility.HtmlDecode(limpo);
            limpo = System.Text.RegularExpressions.Regex.Replace(limpo, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            limpo = System.Text.RegularExpressions.Regex.Replace(limpo, @"<[^>]+>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            limpo = System.Text.RegularExpressions.Regex.Replace(limpo, @"```(?:json)?", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            limpo = limpo.Trim();

            // A reply serialized as a JSON string, with outer quotes and escaped inner quotes, is
            // decoded once; if decoding fails or yields blank, the text stays as it was.
            if (limpo.StartsWith("\"") && limpo.EndsWith("\""))
            {
                try
                {
                    string deserializado = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(limpo) ?? "";
                    if (!string.IsNullOrWhiteSpace(deserializado))
                    {
                        limpo = deserializado.Trim();
                    }
                }
                catch
                {
                }
            }

            int indiceInicio = limpo.IndexOf('{');
            int indiceFim = limpo.LastIndexOf('}');

            // Text outside the outermost braces is dropped, so prose before or after the object is
            // ignored; a reply holding two objects is cut across both.
            if (indiceInicio >= 0 && indiceFim > indiceInicio)
            {
                return limpo.Substring(indiceInicio, indiceFim - indiceInicio + 1).Trim();
            }

            string trecho = limpo.Length > 700 ? limpo.Substring(0, 700) : limpo;
            throw new Exception("Não foi possível localizar um objeto JSON válido na resposta da IA. Retorno recebido: " + trecho);
        }

        /// <summary>
        /// Reduces the shapes AcessarIA can return to the reply text. JsonResult and ObjectResult
        /// values go through the checks below; ContentResult text is parsed as JSON only to find
        /// message and ok, and is otherwise returned raw. Any other result type, a null value, ok
        /// false or a missing message throws.
        /// </summary>
        internal static string ExtrairMensagemRespostaIA(IActionResult respostaIA)
        {
            if (respostaIA == null)
            {
                throw new Exception("O método AcessarIA não retornou uma resposta.");
            }

            object? retorno = null;

            if (respostaIA is JsonResult jsonResult)
            {
                retorno = jsonResult.Value;
            }
            else if (respostaIA is ObjectResult objectResult)
            {
                retorno = objectResult.Value;
            }
            else if (respostaIA is ContentResult contentResult)
            {
                string conteudofaltando = contentResult.Content;
                if (string.IsNullOrWhiteSpace(conteudofaltando))
                {
                    throw new Exception("O método AcessarIA retornou conteúdo vazio.");
                }

                // Non-JSON content raises JsonReaderException, which is swallowed so the raw text
                // is returned; the exception for ok false is a plain Exception and passes through.
                // Non-object JSON or a blank message also returns the raw text.
                try
                {
                    JToken tokenConteudo = JToken.Parse(conteudofaltando);
                    if (tokenConteudo.Type == JTokenType.Object)
                    {
                        JObject objetoConteudo = (JObject)tokenConteudo;
                        string? conteudoMensagem = objetoConteudo["message"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(conteudoMensagem))
                        {
                            bool? sucessoConteudo = (bool?)objetoConteudo["ok"];
                            if (sucessoConteudo == false)
                            {
                                throw new Exception(conteudoMensagem);
                            }

                            return conteudoMensagem;
                        }
                    }
                }
                catch (JsonReaderException)
                {
                }

                return conteudofaltando;
            }
            else
            {
                throw new Exception("Tipo de retorno não reconhecido no AcessarIA: " + respostaIA.GetType().FullName);
            }

            if (retorno == null)
            {
                throw new Exception("O método AcessarIA retornou um resultado sem conteúdo.");
            }

            // A plain string value is the reply itself.
            if (retorno is string texto)
            {
                if (string.IsNullOrWhiteSpace(texto))
                {
                    throw new Exception("A IA retornou uma resposta vazia.");
                }

                return texto;
            }

            JObject objeto;
            try
            {
                objeto = JObject.FromObject(retorno);
            }
            catch (Exception ex)
            {
                throw new Exception("Não foi possível interpretar o retorno do AcessarIA.", ex);
            }

            // The text comes from message, then resposta, content and text in that order; e.g.
            // {"ok":false,"resposta":"sem saldo"} throws "sem saldo". A missing ok counts as
            // success.
            bool? sucesso = (bool?)objeto["ok"];
            string? mensagem = objeto["message"]?.ToString();

            if (string.IsNullOrWhiteSpace(mensagem))
            {
                mensagem = objeto["resposta"]?.ToString();
                if (string.IsNullOrWhiteSpace(mensagem))
                {
                    mensagem = objeto["content"]?.ToString();
                }

                if (string.IsNullOrWhiteSpace(mensagem))
                {
                    mensagem = objeto["text"]?.ToString();
                }
            }

            if (sucesso == false)
            {
                throw new Exception(string.IsNullOrWhiteSpace(mensagem)
                    ? "O método AcessarIA informou falha na geração."
                    : mensagem);
            }

            if (string.IsNullOrWhiteSpace(mensagem))
            {
                throw new Exception("A propriedade message não foi localizada no retorno do AcessarIA.");
            }

            return mensagem;
        }


        #region ArquivosApresentacao
        /// <summary>
        /// Asks the AI for up to five dashboard items, putting the form fields modulo,
        /// nomedashboard, bases and prompts into a fixed instruction text. Success returns status
        /// and resposta with the AI message. Any exception returns 500 with acesso false and an
        /// empty resposta.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SugestaoIA()
        {
            try
            {
                string ret = "";

                string modulo = snull(Request.Form["modulo"], "");
                string nomedashboard = snull(Request.Form["nomedashboard"], "");
                string bases = snull(Request.Form["bases"], "");
                string prompts = snull(Request.Form["prompts"], "");

                var acesso = await AcessarIA(null, "Estou criando uma dashboard para o módulo: " + modulo + ". A dashboard deve ter como foco específico o relatório: " + nomedashboard + ". Com base na estrutura abaixo, que representa as colunas e padrões dos dados, sugira itens úteis para compor essa dashboard.Base:" + bases + ". Regras: 1. Considere apenas colunas mais relevantes. Ignore colunas com mais de 15 e foco nas mais uteis. 2. Foque os itens exclusivamente no módulo e relatório especificados. 3. Sempre fale o nome da base que está usando. 4. Sempre fale o nome do item sugerido, nunca use 'novo item'. 5. Ao sugerir itens, use o padrão de frases como nos exemplos: (Pessoal: Mostrar Pessoal?Pessoal Chat) (Clientes/Fornecedores: Mostrar total de Clientes/Fornecedores?Comercial Chat) (Vendas/Compras: Mostrar total de Vendas/Compras?Comercial Chat). 6. Cada item sugerido deve ser separado e claro para virar um link. 7. Não proponha mais que 5 itens. 8. Sempre finalize a resposta com uma ou duas perguntas, para orientar o usuário a pedir o novo aplicativo no chat. Pré-prompts opcionais: " + prompts + ". caso comece a falar sobre perguntas, fale sugestões, tem que falar para o usuario descrever o que ele quer criar.", null, "", false, false, null, null, null, true);

                // A result other than JsonResult makes jsonres null and the next line throw, which
                // the catch turns into the 500 reply.
                var jsonres = acesso as JsonResult;
                dynamic res = jsonres.Value;
                return new ObjectResult(new
                {
                    status = true,
                    resposta = res.message
                })
                {
                    StatusCode = (int)HttpStatusCode.OK
                };
            }
            catch (Exception erro)
            {

                return new ObjectResult(new
                {
                    acesso = false,
                    resposta = ""
                })
                {
                    StatusCode = (int)HttpStatusCode.InternalServerError
                };
            }

        }
        #endregion
    
        /// <summary>
        /// Sends an error report by e-mail from the program's mail account (config.ini elogin) to
        /// that same account, the support mailbox; the report is always written to the log too.
        /// </summary>
        private void Sendoutlook(string usuario, string assunto, string corpo)
        {
            // Logging first keeps the report when no account is configured or mailing fails.
            grava_log(assunto, corpo, usuario, 1);
            try
            {
                var contaSuporte = (cread(mpathr() + "/config.ini", "elogin", "", 0) ?? "").Trim();
                // With no elogin entry nothing is mailed, and the log entry above is the only
                // record.
                if (string.IsNullOrWhiteSpace(contaSuporte)) return;
                // The body is sent both as message text and as a UTF-8 erro.txt attachment.
                EnviarArquivoPorEmail(new[] { contaSuporte }, assunto, corpo, System.Text.Encoding.UTF8.GetBytes(corpo ?? ""), "erro.txt", "text/plain");
            }
            catch (Exception ex)
            {
                // Mail errors are logged and not rethrown, so the caller's own error handling goes
                // on.
                grava_log("Sendoutlook", ex.Message, usuario, 1);
            }
        }

        /// <summary>The source line of the first frame of an exception that has one; "" otherwise.</summary>
        private static string ObterNumeroDaLinhaDoErro(Exception ex)
        {
            var m = System.Text.RegularExpressions.Regex.Match(ex?.StackTrace ?? "", @":(?:line|linha) (\d+)");
            return m.Success ? m.Groups[1].Value : "";
        }
}
}

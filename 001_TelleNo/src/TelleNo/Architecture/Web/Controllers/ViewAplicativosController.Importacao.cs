/*
 * Handles a project's application actions in the web controller: listing a project's web
 * dashboards, building time-limited share links, choosing the route that opens an application by
 * its type, recording permissions, and importing dashboard packages from an uploaded zip. Share
 * links are kept as sections of an INI file under the temp folder, keyed by a hash, and the
 * returned URL carries only that hash. Opening an application stores the module in the request
 * context and returns a route string for the client to navigate to. Importing saves the upload to
 * temp and extracts its inner zips there. It then unpacks each inner zip into the company's
 * intranet project folder, using the path-containment helper to check that paths built from entry
 * names stay inside their target folders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ViewAplicativosController : BaseController
    {

        /// <summary>
        /// Returns one entry per XML file directly inside path/DashboardWeb, in enumeration order,
        /// and an empty list when that folder is missing. The display name comes from
        /// obtenhaTituloDashboard and falls back to the id when that call returns an empty string.
        /// </summary>
        private List<DashboardsOrder> ObtenhaDashboardIdsPorProjeto(string path, string modulo)
        {
            List<string> ids = new List<string>();
            List<DashboardsOrder> itemBy = new List<DashboardsOrder>();
            if (Directory.Exists(path + "/DashboardWeb"))
            {
                IEnumerable<FileInfo> arquivos = new DirectoryInfo(path + "/DashboardWeb").EnumerateFiles("*.xml");
                foreach (FileInfo arquivo in arquivos)
                {
                    // Cutting at the last ".xml" keeps earlier dots, so "vendas.xml" gives
                    // "vendas" and "a.xml.xml" gives "a.xml".
                    ids.Add(arquivo.Name.Substring(0, arquivo.Name.LastIndexOf(".xml")));
                }
                foreach (string id in ids)
                {
                    DashboardsOrder item = new DashboardsOrder();
                    item.Id = id;
                    item.Name = obtenhaTituloDashboard(id, path + "/DashboardWeb");
                    if (item.Name == "") item.Name = id;
                    itemBy.Add(item);
                }
                return itemBy;
            }
            else
            {
                return itemBy;
            }
        }

        /// <summary>
        /// Reports whether nomeEntrada combined with pasta resolves to a path below pasta. Both
        /// sides go through GetFullPath, so ".." segments are resolved before the prefix test. For
        /// pasta "/app/temp", "x/y.zip" gives "/app/temp/x/y.zip" and passes, while "../y.zip"
        /// gives "/app/y.zip" and fails.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string nomeEntrada)
        {
            // Appending a separator stops a sibling such as "/app/temp2" from matching the base
            // "/app/temp". Trailing slashes are trimmed first so the base never ends with two
            // separators.
            string baseCompleta = Path.GetFullPath(pasta).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string destino = Path.GetFullPath(Path.Combine(pasta, nomeEntrada ?? ""));
            // The prefix test ignores case, so a path differing from the base only in letter case
            // counts as inside.
            return destino.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks each character of s using 1-based Visual Basic string functions. When a character
        /// equals one in semAcento, every occurrence of it in the result is replaced by the
        /// character at the same position in comAcento. Both tables have 49 characters, so the
        /// positions line up. For "ção", 'ç' at position 1 maps to 'c' and 'ã' at position 6 maps
        /// to 'a', giving "cao".
        /// </summary>
        public string fnc_RetiraAcentos(string s)

        {

            string comAcento = "cCaaaaaäAAAAAeeeeEEEEiiiiiIIIIooooooOOOOOuuuuUUUU";

            string semAcento = "çÇáàâãaªÁÀÂÃÄëéèêËÉÈÊiíïîìÍÏÌÎöóòôõºÖÓÒÔÕüúùûÜÚÙÛ";

            int i, j;

            string resultado = s.ToString();

            for (i = 1; i <= Strings.Len(s); i++)

            {

                for (j = 1; j <= Strings.Len(semAcento); j++)

                {

                    if (Strings.Mid(s, i, 1) == Strings.Mid(semAcento, j, 1))

                    {

                        resultado = resultado.Replace(Strings.Mid(semAcento, j, 1), Strings.Mid(comAcento, j, 1));

                    }

                }

            }

            return resultado;
        }

        /// <summary>
        /// Builds the INSERT by concatenation, doubling each single quote so a value like it's is
        /// stored as written; null arguments become empty strings. Values go in table column order
        /// with no column list. The statement runs on the fconexaoper connection as SQLite, and the
        /// insertion is then logged with the module and login.
        /// </summary>
        public void insere(string empresa, string login, string amigavel, string modulo, string abas, string provem)
        {
            string strSQL = "Insert into permissoes values ('" + (empresa ?? "").Replace("'", "''") + "','" + (login ?? "").Replace("'", "''") + "','" + (amigavel ?? "").Replace("'", "''") + "','" + (modulo ?? "").Replace("'", "''") + "','" + (abas ?? "").Replace("'", "''") + "')";
            string rs = rodascalar(strSQL, fconexaoper(), "sqlite");
            grava_log("inseriu: " + empresa + "", modulo, login, 1);
        }


        /// <summary>
        /// Creates a share link for the caller's project. The session login, project and company
        /// are required, and the return URL configured as linkexpirar must exist. Each failure
        /// returns a JSON error; an expired session returns HTTP 401.
        /// </summary>
        [HttpPost]
        public ActionResult Compartilhar([FromBody] AbrirInput compartilhar)
        {
            string login          = Strings.Trim(Session("login"));
            string modulo         = Strings.Trim(compartilhar.modulo ?? "");
            string empresa        = Strings.Trim(compartilhar.empresa ?? "");
 
            if (string.IsNullOrEmpty(login))
            {
                return Unauthorized(new { ok = false, erro = "Sua sessão expirou. Entre novamente para gerar o link." });
            }
            if (string.IsNullOrEmpty(modulo) || string.IsNullOrEmpty(empresa))
            {
                return Json(new { ok = false, erro = "Projeto ou empresa não informado." });
            }
            string linkexpirar    = Strings.Trim(cread(mpathr() + "/config.ini", "linkexpirar", "", 0));
            if (string.IsNullOrEmpty(linkexpirar))
            {
                return Json(new { ok = false, erro = "Configure a URL de retorno ao expirar a sessão em Configurações > Funcionalidades." });
            }
            string mincompartilhar = Strings.Trim(cread(mpathr() + "/config.ini", "tcompartilhar", "60", 0));
            int minutos = 60;
            // A missing tcompartilhar reads as "60", and non-numeric, zero or negative values also
            // fall back to 60 minutes; "15" gives a link valid for 15 minutes.
            if (!int.TryParse(mincompartilhar, out minutos) || minutos <= 0)
            {
                minutos = 60;
            }
            // The client type is trimmed and lowercased before matching, so " Dashboard Web "
            // becomes "dashboard web" and maps to "dashweb". Any type not listed maps to an empty
            // cockpit value.
            string cockpit = (compartilhar.tipo ?? "").Trim().ToLowerInvariant() switch
            {
                "dashboard"   => "sim",
                "dashboard web"   => "dashweb",
                "bi"          => "nao",
                "relatorio"   => "relatorio",
                "mychecklist" => "mychecklist",
                _             => ""
            };
            // The hash of login, project and company names the INI section that holds all of the
            // link's data, and it is the only value placed in the URL.
            string hash = Strings.Trim(Cifra(login + modulo + empresa, ""));
            string pathtemp = mpathr() + "/temp";
            Directory.CreateDirectory(pathtemp);
            string arq_hash = pathtemp + "/hash_compartilhar.ini";
            wwrite(arq_hash, hash, "modulo", modulo, pathtemp);
            wwrite(arq_hash, hash, "login", login, pathtemp);
            wwrite(arq_hash, hash, "empresa", empresa, pathtemp);
            wwrite(arq_hash, hash, "retorno", linkexpirar, pathtemp);
            // The expiry is written in the round-trip "O" format with the invariant culture, so it
            // reads the same regardless of the server locale.
            wwrite(arq_hash, hash, "expirar",  DateTime.Now.AddMinutes(minutos).ToString("O", CultureInfo.InvariantCulture), pathtemp);
            wwrite(arq_hash, hash, "cockpit", cockpit, pathtemp);
            // Reading module and company back from the section confirms the writes landed before a
            // link is handed out; a mismatch returns an error instead of a link.
            if (!string.Equals(Strings.Trim(rreadSection(arq_hash, hash, "modulo", "")), modulo, StringComparison.Ordinal) ||
                !string.Equals(Strings.Trim(rreadSection(arq_hash, hash, "empresa", "")), empresa, StringComparison.Ordinal))
            {
                return Json(new { ok = false, erro = "Não foi possível gravar o link de compartilhamento." });
            }
            // The link base comes from the current request's scheme, host and path base, so an app
            // hosted under a sub-path keeps that prefix. The hash is URL-escaped so any reserved
            // characters in it survive in the query string.
            string urlbase = $"{Request.Scheme}://{Request.Host}{Request.PathBase}".TrimEnd('/');
            string link = urlbase + "/modulos_passagem?hash_compartilhar=" + Uri.EscapeDataString(hash);
            return Json(new { ok = true, link = link });
        }

        /// <summary>
        /// Returns true when any top-level XML in the project's DashboardWeb folder contains
        /// CustomItemType="PdfAiViewer", ignoring case. Path.GetFileName keeps only the last
        /// segment of company and module, so "../x" is reduced to "x" before joining. Blank names
        /// or a missing folder give false, and a file that fails to read counts as not matching.
        /// </summary>
        private bool DashboardEhCentralContabil(string empresa, string modulo)
        {
            string empresaSegura = Path.GetFileName((empresa ?? "").Trim());
            string moduloSeguro = Path.GetFileName((modulo ?? "").Trim());
            if (string.IsNullOrWhiteSpace(empresaSegura) || string.IsNullOrWhiteSpace(moduloSeguro))
            {
                return false;
            }
            string diretorio = Path.Combine(mpathr(), empresaSegura, "intranet", moduloSeguro, "DashboardWeb");
            if (!Directory.Exists(diretorio))
            {
                return false;
            }
            return Directory.EnumerateFiles(diretorio, "*.xml", SearchOption.TopDirectoryOnly)
                .Any(arquivo =>
                {
                    try
                    {
                        return System.IO.File.ReadAllText(arquivo).Contains("CustomItemType=\"PdfAiViewer\"", StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        /// <summary>
        /// Chooses the route for opening an application from its tipo and returns it with a
        /// new-window flag. Every type is compared case-sensitively except AuditorFinanceiro. A
        /// type matching none of the branches yields an empty route.
        /// </summary>
        [HttpPost]
        public ActionResult abrir([FromBody] AbrirInput abrir)
        {
            string cStr = "";
            // Indicator projects, CentralContabil ones and Dashboard Web projects whose dashboards
            // contain the PdfAiViewer item all open as the indicators page. Only the Dashboard Web
            // case reads files from disk.
            var dashboardEhCentralContabil = abrir.tipo == "IndicadoresEmpresariais"
                || abrir.tipo == "CentralContabil"
                || (abrir.tipo == "Dashboard Web" && DashboardEhCentralContabil(abrir.empresa, abrir.modulo));
            // Rewrites the stored tipomodulo of such a project to IndicadoresEmpresariais, with
            // quotes doubled in the filter values; a project already of that type skips the
            // update.
            if (dashboardEhCentralContabil && abrir.tipo != "IndicadoresEmpresariais")
            {
                string empresaSql = (abrir.empresa ?? "").Replace("'", "''");
                string moduloSql = (abrir.modulo ?? "").Replace("'", "''");
                rodascalar($"UPDATE aplicativos SET tipomodulo='IndicadoresEmpresariais' WHERE empresa='{empresaSql}' AND modulo='{moduloSql}'", fconexaoap(), "sqlite");
            }
            if (abrir.tipo == "BI")
            {
                // Adds the usarversaoantiga column before it is read, so the read has a column to
                // query in databases created without it. The statement runs on every BI open.
                rodascalar("ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT", fconexaoap(), "sqlite");
                var usarversaoantiga =  sbool(readap("usarversaoantiga", abrir.modulo, abrir.empresa));

                // A true usarversaoantiga setting sends BI to /Default, otherwise to /DefaultBIV8.
                cStr = usarversaoantiga ? "/Default?ctx=" + ContextManager.GetCurrentCtx() : "/DefaultBIV8?ctx=" + ContextManager.GetCurrentCtx();
            }
            if (abrir.tipo == "Relatorio")
            {
                cStr = "/Report?ctx=" + ContextManager.GetCurrentCtx();
            }
            // A PdfAiViewer dashboard skips this branch and is handled by the indicators branch
            // below.
            if (abrir.tipo == "Dashboard Web" && !dashboardEhCentralContabil)
            {
                // Clears any dashboard id left in the context by an earlier open.
                ContextManager.SetValue("dashboardid", "");
                bool compartilhamentoCliente = string.Equals(abrir.modo, "cliente", StringComparison.OrdinalIgnoreCase);
                // The V8 route is used only in client mode when the project's novabi setting is
                // true. For modo "Cliente" with novabi true, the result is
                // "/DefaultWebV8?modulo=...&modo=cliente&ctx=..."; any non-client open uses
                // /DefaultWeb.
                var usarvereaderV8 = compartilhamentoCliente && sbool(readap("novabi", abrir.modulo, abrir.empresa));
                string rotaDashboardWeb = usarvereaderV8 ? "/DefaultWebV8" : "/DefaultWeb";
                string modulo = Uri.EscapeDataString(abrir.modulo ?? "");
                if (compartilhamentoCliente)
                {
                    cStr = $"{rotaDashboardWeb}?modulo={modulo}&modo=cliente&ctx=" + ContextManager.GetCurrentCtx();
                }
                else
                {
                    cStr = $"{rotaDashboardWeb}?modulo={modulo}&ctx=" + ContextManager.GetCurrentCtx();
                }
            }
            if (abrir.tipo == "Editar Tabela")
            {
                cStr = "/Edicao?ctx=" + ContextManager.GetCurrentCtx();
            }
            if (abrir.tipo == "IA")
            {
                cStr = "/MyBI_AI?ctx=" + ContextManager.GetCurrentCtx();
            }
            if (abrir.tipo == "MyCheckList")
            {
                cStr = "/MyCheckList?modulo=" + Uri.EscapeDataString(abrir.modulo ?? "") + "&ctx=" + ContextManager.GetCurrentCtx();
            }
            if (string.Equals(abrir.tipo, "AuditorFinanceiro", StringComparison.OrdinalIgnoreCase))
            {
                var modoAuditor = string.Equals(abrir.modo, "cliente", StringComparison.OrdinalIgnoreCase) ? "&modo=cliente" : "";
                cStr = "/AuditorFinanceiro?modulo=" + Uri.EscapeDataString(abrir.modulo ?? "") + modoAuditor + "&ctx=" + ContextManager.GetCurrentCtx();
            }
            // Runs after every other branch, so for indicator projects it overrides any route set
            // above. It is also the only branch that handles the CentralContabil type.
            if (dashboardEhCentralContabil)
            {
                ContextManager.SetValue("dashboardid", "");
                cStr = "/Indicadores?modo=cliente&ctx=" + ContextManager.GetCurrentCtx();
            }
            // The module is stored in the context for every type, including unknown ones.
            ContextManager.SetValue("modulo", abrir.modulo);
            string newwindow = "";
            // newwindow is "sim" only when the module's outrajanela setting is exactly "true".
            // Unlike the other readap calls here, it is read with an empty company argument.
            if (readap("outrajanela", abrir.modulo, "") == "true")
            {
                newwindow = "sim";
            }

            return Json(new { ok = true, rota = cStr, newwindow = newwindow });
        }

        /// <summary>
        /// Imports dashboard packages from the first uploaded file. The upload is a zip whose
        /// entries are themselves project zips. The outer zip is unpacked into temp, then each
        /// inner zip named after a project replaces that project's dashboard XML files under the
        /// session company's intranet. It also adds settings files and formatting INIs to the
        /// project, and images to the shared Images folder.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> importar()
        {
            try
            {
                if (Request.Form.Files[0] != null)
                {
                    if (!Directory.Exists(mpathr() + "/temp"))
                    {
                        CreateDirectory1(mpathr() + "/temp");
                    }

                    var idunidocsend = Request.Form.Files[0];
                    // Only the file-name part of the upload name is kept, so the saved copy lands
                    // directly in temp.
                    string destino_zip = mpathr() + "/temp/" + Path.GetFileName(idunidocsend.FileName);
                    string msg_upload = await sobe(destino_zip, idunidocsend);
                    // sobe returns an empty string on success and a message otherwise.
                    if (msg_upload != "")
                    {
                        return Json(new { ok = false, erro = traduz("Erro ao subir imagem: " + msg_upload) });
                    }
                    else
                    {
                        // The test only looks for ".zip" anywhere in the name. Other uploads stay
                        // saved in temp and fall through to the final reply.
                        if (idunidocsend.FileName.IndexOf(".zip") >= 0)
                        {
                            try
                            {
                                // Logging failures are swallowed so they cannot stop the import.
                                grava_log_operacoes(Session("login"), Session("modulo"), Session("lempresa"), "Importação de aba: ", idunidocsend.FileName);
                            }
                            catch
                            {

                            }

                            long size = idunidocsend.Length;

                            // The buffer is one byte longer than the upload, and the MemoryStream
                            // over it cannot grow, so the copy must fit in size + 1 bytes. The
                            // spare byte stays zero at the end of the data read as the zip.
                            byte[] filedata = new byte[size + 1];
                            using (Stream origem = idunidocsend.OpenReadStream())
                            using (MemoryStream copia = new MemoryStream(filedata))
                            {
                                await origem.CopyToAsync(copia);
                            }

                            MemoryStream memoryStream = new MemoryStream(filedata);
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            // Holds the extracted entries: column 0 is the full path on disk,
                            // column 1 the entry name. With 21 rows, a 22nd accepted entry raises
                            // an index error, which the catch below turns into an ok = false
                            // reply.
                            string[,] zipfiles = new string[21, 3];
                            int n = 0;
                            using (Ionic.Zip.ZipFile zip = ZipFile.Read(memoryStream))
                            {
                                // Entries are processed in file-name order, so inner archives are
                                // recorded and imported alphabetically.
                                foreach (Ionic.Zip.ZipEntry e in from x in zip orderby x.FileName select x)
                                {
                                    Ionic.Zip.ZipEntry entry = e;
                                    // Entries whose name would resolve outside temp are skipped
                                    // and not recorded.
                                    if (!DentroDaPasta(Path.GetDirectoryName(destino_zip), entry.FileName))
                                    {
                                        continue;
                                    }
                                    // Extraction keeps the entry's own path under temp and
                                    // silently overwrites existing files.
                                    entry.Extract(Path.GetDirectoryName(destino_zip), ExtractExistingFileAction.OverwriteSilently);
                                    zipfiles[n, 0] = Path.Combine(Path.GetDirectoryName(destino_zip), entry.FileName);
                                    zipfiles[n, 1] = entry.FileName;
                                    n += 1;
                                }
                            }
                            for (int n2 = 0; n2 <= n - 1; n2++)
                            {
                                // Each recorded entry is opened as a zip file in its own right; an
                                // empty archive is skipped.
                                using (ZipFile zip = ZipFile.Read(zipfiles[n2, 0]))
                                {
                                    if (zip.Count > 0)
                                    {
                                        // The project name is the entry name with its first ".zip"
                                        // removed, so "Vendas.zip" imports into intranet/Vendas. A
                                        // name resolving outside the company's intranet folder
                                        // skips the whole archive.
                                        string novoproj = Strings.Replace(zipfiles[n2, 1], ".zip", "", 1);
                                        if (!DentroDaPasta(mpathr() + "/" + Session("lempresa") + "/intranet", novoproj))
                                        {
                                            continue;
                                        }
                                        string novodashboard = mpathr() + "/" + Session("lempresa") + "/intranet/" + novoproj + "/DashboardWeb/";
                                        // ExcluiTodasDashboards runs on the project's DashboardWeb
                                        // folder before any XML from the package is extracted into
                                        // it.
                                        ExcluiTodasDashboards(novodashboard);
                                        foreach (Ionic.Zip.ZipEntry e in from x in zip orderby x.FileName select x)
                                        {
                                            Ionic.Zip.ZipEntry entry = e;
                                            if (entry.FileName.Contains("DashboardWeb/") && entry.FileName.Contains(".xml"))
                                            {
                                                // Dropping the first "DashboardWeb/" makes
                                                // extraction write straight into the project's
                                                // DashboardWeb folder: "DashboardWeb/painel.xml"
                                                // becomes novodashboard + "painel.xml". The rename
                                                // stays on the in-memory entry, so the later loops
                                                // over this zip see the shortened name.
                                                entry.FileName = Strings.Replace(entry.FileName, "DashboardWeb/", "", 1);
                                                if (!DentroDaPasta(novodashboard, entry.FileName))
                                                {
                                                    continue;
                                                }
                                                entry.Extract(novodashboard, ExtractExistingFileAction.OverwriteSilently);
                                            }
                                        }
                                        string dir_novo = mpathr() + "/" + Session("lempresa") + "/intranet/" + novoproj;
                                        foreach (Ionic.Zip.ZipEntry e in from x in zip orderby x.FileName select x)
                                        {
                                            Ionic.Zip.ZipEntry entry = e;
                                            // Only these five settings files, matched by exact
                                            // name and so only at the archive root, are copied
                                            // into the project folder.
                                            if ((entry.FileName.Equals("dashboard_ordem.ini") || entry.FileName.Equals("formatacao.ini") || entry.FileName.Equals("configtimer.ini") || entry.FileName.Equals("stateDashboard.ini") || entry.FileName.Equals("paramConexao.ini")) && !entry.FileName.Contains("formatacoes/"))
                                            {
                                                entry.Extract(dir_novo, ExtractExistingFileAction.OverwriteSilently);
                                            }
                                        }
                                        grava_log("imp3", "", "", 0);
                                        foreach (Ionic.Zip.ZipEntry e in from x in zip orderby x.FileName select x)
                                        {
                                            Ionic.Zip.ZipEntry entry = e;
                                            // Formatting INI files keep their formatacoes/ path,
                                            // so they land under the project's formatacoes folder.
                                            if (entry.FileName.Contains("formatacoes/") && entry.FileName.Contains(".ini") && DentroDaPasta(dir_novo, entry.FileName))
                                            {
                                                entry.Extract(dir_novo, ExtractExistingFileAction.OverwriteSilently);
                                            }
                                        }
                                        grava_log("imp4", "", "", 0);
                                        foreach (Ionic.Zip.ZipEntry e in from x in zip orderby x.FileName select x)
                                        {
                                            Ionic.Zip.ZipEntry entry = e;
                                            // Any entry under Images/ with a dot in its name goes
                                            // to the Images folder of the application root,
                                            // keeping its path from the archive.
                                            if (entry.FileName.Contains("Images/") && entry.FileName.Contains(".") && DentroDaPasta(mpathr() + "/Images", entry.FileName))
                                            {
                                                entry.Extract(mpathr() + "/Images", ExtractExistingFileAction.OverwriteSilently);
                                            }
                                        }
                                    }
                                }
                            }
                            // Success is reported once every recorded archive has been processed,
                            // even if some were skipped by the path checks.
                            return Ok(new { ok = true });
                        }
                    }
                }
                else
                {
                    // This branch replies with ok = true and a message saying no import file was
                    // given.
                    return Json(new { ok = true, erro = "Arquivo de importação não informado!" });
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown, and the reply carries ok = false.
                grava_log("Erro ao salvar", ex.Message, "", 0);
                msg(traduz("Erro ao salvar: " + ex.Message), "erro");
                return Json(new { ok = false, erro = traduz("Erro ao salvar: " + ex.Message) });
            }
            // Reached after a successful upload whose name has no ".zip"; the reply has ok = true
            // with a message that a file is required.
            return Json(new { ok = true, erro = "Arquivo requerido!" });
        }
    }
}

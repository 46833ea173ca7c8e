/*
 * Fills per-request context values for an embedded page, checks Active Directory credentials over
 * LDAP, and lists and opens saved dashboard snapshots. Most page parameters come from the query
 * string and fall back to the value `Session` returns for the same key. `ContextManager` holds the
 * results. Snapshots live under `intranet/<modulo>/snapshot/<dashboardId>` as a `.snapshot` JSON
 * manifest, a `.xml` dashboard and one or more `.dat` extracts. `PrepararDashboardSnapshot` turns
 * one snapshot into a temporary `__snapshot__` dashboard in `DashboardWeb` and records the
 * original id, the temporary id and the key in `ContextManager`.
 * `ObterDashboardAtualELimparSnapshotTemporario` later deletes that temporary file and clears the
 * three keys.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Copies page parameters into ContextManager. An absent query key yields an empty string,
        /// because StringValues.ToString returns empty for a missing key. Most parameters then fall
        /// back to Session; a few are taken from the query only, so an absent one is stored as
        /// empty.
        /// </summary>
        public void carrega_iframe()
        { 
            // The debug switches have no session fallback, so each request starts with whatever
            // the query string carries for them.
            ContextManager.SetValue("debugw", Request.Query["debugw"].ToString() ?? string.Empty);
            ContextManager.SetValue("debugm", Request.Query["debugm"].ToString() ?? string.Empty);
            ContextManager.SetValue("debugmod", Request.Query["debugmod"].ToString() ?? string.Empty);

            string titulo = Request.Query["titulo"].ToString() ?? string.Empty;
            // Only an exactly empty title falls back to the session. A title made of spaces is
            // kept as it is, unlike login and the other trimmed checks below.
            if (titulo == "")
            {
                titulo = Session("titulo");
            }
            ContextManager.SetValue("titulo", titulo);

            string modulo = Request.Query["modulo"].ToString() ?? string.Empty;
            if (modulo == "")
            {
                modulo = Session("modulo");
            }

            ContextManager.SetValue("modulo", modulo);

            string menu = Request.Query["menu"].ToString() ?? string.Empty;
            if (menu == "")
            {
                menu = Session("menu");
            }
            ContextManager.SetValue("menu", menu);
            ContextManager.SetValue("reportpath", Request.Query["reportpath"].ToString() ?? string.Empty);
            string login = Request.Query["login"].ToString() ?? string.Empty;
            // VB Strings.Trim is used only for the emptiness test: a whitespace-only login falls
            // back to the session, while a non-empty login is stored untrimmed.
            if (String.IsNullOrEmpty(Strings.Trim(login))) { login = Session("login"); }
            ContextManager.SetValue("login", login);

            string cockpit = Request.Query["cockpit"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(cockpit))) { cockpit = Session("cockpit"); }
            ContextManager.SetValue("cockpit", cockpit);

            string aba = Request.Query["aba"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(aba)) { aba = Session("aba"); }
            ContextManager.SetValue("aba", aba);

            string ocultarabas = Request.Query["ocultarabas"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(ocultarabas)) { ocultarabas = Session("ocultarabas"); }
            ContextManager.SetValue("ocultarabas", ocultarabas);

            string abrirmarcado = Request.Query["abrirmarcado"].ToString() ?? string.Empty;
            // The session fallback for this parameter is read from the key "abm", not from
            // "abrirmarcado".
            if (String.IsNullOrEmpty(abrirmarcado)) { abrirmarcado = Session("abm"); }
            ContextManager.SetValue("abrirmarcado", abrirmarcado);

            string xdt1 = Request.Query["xdt1"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(xdt1)) { xdt1 = Session("xdt1"); }
            ContextManager.SetValue("xdt1", xdt1);

            string xdt2 = Request.Query["xdt2"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(xdt2)) { xdt2 = Session("xdt2"); }
            ContextManager.SetValue("xdt2", xdt2);

            string mostraraba = Request.Query["mostraraba"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(mostraraba)) { mostraraba = Session("mostraraba"); }
            ContextManager.SetValue("mostraraba", mostraraba);

            // Output mode and destination e-mail are taken from the query only and are never
            // carried over from the session.
            ContextManager.SetValue("saida", Request.Query["saida"].ToString() ?? string.Empty);
            ContextManager.SetValue("emaildestino", Request.Query["emaildestino"].ToString() ?? string.Empty);

            string nomebanco = Request.Query["nomebanco"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(nomebanco)) { nomebanco = Session("nomebanco"); }
            ContextManager.SetValue("nomebanco", nomebanco);
            string nomeConexao = Request.Query["nomeConexao"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(nomeConexao)) { nomeConexao = Session("nomeConexao"); }
            ContextManager.SetValue("nomeConexao", nomeConexao);

            //Sempre que for mudar de banco, tem que limpar os parâmetros inseridos na tela
            if (Request.Query.ContainsKey("nomebanco") || Request.Query.ContainsKey("nomeConexao"))
            {
                // Only the presence of the key matters here, so even an empty `nomebanco=` in the
                // query resets these three values.
                ContextManager.SetValue("nn", "");
                ContextManager.SetValue("dsto", "");
                ContextManager.SetValue("cusparam", "");
            }

            string abrirdireto = Request.Query["abrirdireto"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(abrirdireto)) { abrirdireto = Session("abrirdireto"); }
            ContextManager.SetValue("abrirdireto", abrirdireto);

            // Set unconditionally, so every request through this action is flagged as embedded.
            ContextManager.SetValue("iframe", "sim");

            string esconder = Request.Query["esconder"].ToString() ?? string.Empty;
            // Both hide switches have no session fallback; an absent parameter stores an empty
            // string.
            ContextManager.SetValue("esconder", esconder);

            string escondermenu = Request.Query["escondermenu"].ToString() ?? string.Empty;
            ContextManager.SetValue("escondermenu", escondermenu);

            string zoom = Request.Query["zoom"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(zoom)) { zoom = Session("zoom"); }
            ContextManager.SetValue("zoom", zoom);

            string senha = Request.Query["senha"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(senha))) { senha = Session("senha"); }
            ContextManager.SetValue("senha", senha);

            string hash = Request.Query["hash"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(hash))) { hash = Session("hash"); }
            ContextManager.SetValue("hash", hash);

            string cenario = Request.Query["cenario"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(cenario))) { cenario = Session("cenario"); }
            // acenario gets the session fallback. lcenario below keeps only the raw query value,
            // so an empty lcenario with a non-empty acenario means the scenario came from the
            // session.
            ContextManager.SetValue("acenario", cenario);
            ContextManager.SetValue("lcenario", Request.Query["cenario"].ToString() ?? string.Empty);
            ContextManager.SetValue("istxt", Request.Query["txt"].ToString() ?? string.Empty);

            string wher = Request.Query["wher"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(wher))) { wher = Session("wher"); }
            ContextManager.SetValue("wher", wher);

            string wher2 = Request.Query["wher2"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(wher2))) { wher2 = Session("wher2"); }
            ContextManager.SetValue("wher2", wher2);

            string wher3 = Request.Query["wher3"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(wher3))) { wher3 = Session("wher3"); }
            ContextManager.SetValue("wher3", wher3);

            string nomearq0;

            // The module's config file path uses mixed separators and is built before the module
            // is validated; the read below happens only if validation allows it.
            nomearq0 = mpath("") + "/cockpit\\wincockpit/" + modulo + "/config_" + modulo + ".ini";

            // An empty module is still read, giving a path ending in `//config_.ini`. A module
            // containing "..", a slash or a backslash skips the read and leaves camposdados empty.
            string camposdados = (string.IsNullOrEmpty(modulo) || NomePastaSnapshotValido(modulo))
                ? rread1(nomearq0, modulo, "camposdados", "")
                : "";

            if (!(String.IsNullOrEmpty(Strings.Trim(camposdados))))
            {
                // camposdados is a comma list of extra query keys. For example "cliente, filial"
                // stores the query values of "cliente" and "filial" under those trimmed names, and
                // blank entries are skipped.
                string[] vetcamposdados = Strings.Split(camposdados, ",");
                for (int i = 0; i <= vetcamposdados.Length - 1; i++)
                {
                    if (!(String.IsNullOrEmpty(Strings.Trim(vetcamposdados[i]))))
                    {
                        ContextManager.SetValue(vetcamposdados[i].Trim(), Request.Query[vetcamposdados[i].Trim()]);
                    }
                }
            }

            string mapa = Request.Query["mapa"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(mapa)) { mapa = Session("mapa"); }
            ContextManager.SetValue("mapa", mapa);

            string dt1 = Request.Query["dt1"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(dt1))) { dt1 = Session("dt1"); }
            ContextManager.SetValue("dt1", dt1);

            string dt2 = Request.Query["dt2"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(dt2))) { dt2 = Session("dt2"); }
            ContextManager.SetValue("dt2", dt2);

            string parametro = Request.Query["parametro"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(parametro))) { parametro = Session("parametro"); }
            ContextManager.SetValue("parametro", parametro);

            string parametroav = Request.Query["parametroav"].ToString() ?? string.Empty;
            if (String.IsNullOrEmpty(Strings.Trim(parametroav))) { parametroav = Session("parametroav"); }
            ContextManager.SetValue("parametroav", parametroav);
            

            // parametrosdireto is a comma-separated list of parameter names. Each name is copied
            // from the query only when "cr" is not "en" and the session holds no value for it, so
            // a session value always takes precedence.
            string varia = parametrosdireto;
            if (!(String.IsNullOrEmpty(Strings.Trim(varia))))
            {
                string[] vetvar = Strings.Split(varia, ",");
                for (int i = 0; i <= vetvar.Length - 1; i++)
                {
                    if (Request.Query["cr"] != "en" && Session(Strings.Trim(vetvar[i])) == "") { ContextManager.SetValue(vetvar[i].Trim(), Request.Query[vetvar[i].Trim()].ToString().Trim()); }
                }
            }

        }
        #region AD
        /// <summary>
        /// Autentica o usuario no Active Directory do Windows
        /// </summary>
        /// <param name="Dom">Dominio do AD (avisar o TI)</param>
        /// <param name="usu">Usuario do AD</param>
        /// <param name="pwd">Senha do usuario do AD</param>
        /// <returns>T/F</returns>
        public bool AutenticarUsuario(string Dom, string usu, string pwd)
        {

            // Under Windows, we can use the user domain name'
            // and authenticate against AD. 

            // Verifica se o sistema operacional não é Windows
            if (!OperatingSystem.IsWindows())
            {
                // System.DirectoryServices works only on Windows, so other platforms report
                // failure at once and callers must use another login path.
                return false;
            }

            // The outer catch swallows anything thrown while setting up, and the method then
            // returns false.
            try
            {

                //create the LDAP domain path
                string ADpath = "LDAP://";

                // set the user domain
                if (String.IsNullOrEmpty(Dom))
                    Dom = Environment.UserDomainName;

                // senha vazia nunca autentica
                if (String.IsNullOrEmpty(usu) || String.IsNullOrEmpty(pwd))
                    return false;

                //set the fully qualified active directory domain - no username yet!
                DirectoryEntry oDE = new DirectoryEntry(ADpath + Dom, usu, pwd);
                //fall back on exception and return false
                try
                {
                    //get the underlying object
                    Object obj = oDE.NativeObject;
                    //create a new searcher object - no searchroot yet...
                    DirectorySearcher search = new DirectorySearcher(oDE);
                    //set the filter for the search
                    search.Filter = "(SAMAccountName=" + EscaparFiltroLdap(usu) + ")";
                    //specify properties to return
                    search.PropertiesToLoad.Add("cn");
                    //find the first matching result only
                    SearchResult result = search.FindOne();
                    //if there is no result it's false - else it's true
                    if (result == null)
                    {
                        return false;
                    }
                    else
                    {
                        grava_log("result AD-2 erro ao conectar!", "", "", 0); return true;
                    }
                }
                catch (Exception ex)
                {
                    grava_log("Erro AD: ", ex.Message, "", 0);
                    return false;
                }
            }
            catch
            {
                // ignore
            }

            // In theory, it cannot access AD, so return false and
            // use internal authentication.
            return false;
        }

        /// <summary>
        /// Replaces the LDAP filter metacharacters (backslash, `*`, parentheses and NUL) with a
        /// backslash and two hex digits. For example "jo*o(x)" becomes "jo\2ao\28x\29". Other
        /// characters pass through unchanged, and null or empty input is returned as it is.
        /// </summary>
        private static string EscaparFiltroLdap(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return valor;

            var sb = new StringBuilder();
            foreach (char ch in valor)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Accepts a value only if it can be used as a single path segment. Blank values, "..", `/`
        /// and `\` are rejected explicitly, because on non-Windows systems GetInvalidFileNameChars
        /// covers only `/` and NUL.
        /// </summary>
        private static bool NomeSnapshotValido(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            if (valor.Contains("..") || valor.Contains("/") || valor.Contains("\\")) return false;
            return valor.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// A snapshot key must be the dashboard id, an underscore and exactly twelve digits, with
        /// the prefix compared case-insensitively. For "vendas", "VENDAS_123456789012" passes,
        /// while "vendas_12345" or "vendas_x23456789012" fail.
        /// </summary>
        private static bool ChaveSnapshotValida(string dashboardId, string snapshotKey)
        {
            if (!NomeSnapshotValido(dashboardId) || !NomeSnapshotValido(snapshotKey)) return false;

            var prefixo = dashboardId + "_";
            if (!snapshotKey.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) return false;

            var sufixo = snapshotKey.Substring(prefixo.Length);
            return Regex.IsMatch(sufixo, @"^\d{12}$");
        }

        /// <summary>
        /// Turns any name into a usable file name. Invalid characters become `_`, and ".." is
        /// replaced until none is left: "a...b" becomes "a_.b". A blank name becomes "snapshot".
        /// </summary>
        private static string NomeArquivoSeguro(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "snapshot";
            foreach (var c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
            while (nome.Contains("..")) nome = nome.Replace("..", "_");
            return nome;
        }

        /// <summary>
        /// Lists every snapshot of one dashboard in the current module, newest first, with its size
        /// and whether all of its files are present. Failures return success=false with the
        /// exception message rather than an HTTP error.
        /// </summary>
        [HttpPost]
        public IActionResult ListarSnapshotsDashboard([FromBody] ListarSnapshotsInput input)
        {
            try
            {
                string dashboardId = NormalizarDashboardIdSnapshot(input?.DashboardId ?? "");

                if (!NomeSnapshotValido(dashboardId)) return Json(new { success = false, message = "Dashboard inválido." });

                string modulo = ContextManager.GetValue("modulo") ?? "";
                // An empty module is allowed. Path.Combine skips empty segments, so the folder
                // becomes `intranet/snapshot/<dashboardId>`.
                if (!string.IsNullOrEmpty(modulo) && !NomePastaSnapshotValido(modulo)) return Json(new { success = false, message = "Módulo inválido." });
                string raiz = mpath("");

                string pastaDashboard = Path.Combine(
                    raiz,
                    "intranet",
                    modulo,
                    "snapshot",
                    dashboardId
                );

                // A dashboard with no snapshot folder yet is not an error; it returns success with
                // an empty list.
                if (!Directory.Exists(pastaDashboard))
                {
                    return Json(new
                    {
                        success = true,
                        items = new object[] { }
                    });
                }

                // Only manifests are enumerated. The .xml and .dat companions are found from each
                // manifest's name.
                string[] arquivos = Directory.GetFiles(
                    pastaDashboard,
                    dashboardId + "_*.snapshot",
                    SearchOption.TopDirectoryOnly
                );

                var lista = new List<SnapshotListaItem>();

                foreach (string arquivoManifest in arquivos)
                {
                    try
                    {
                        string fileNameManifest = Path.GetFileNameWithoutExtension(arquivoManifest);
                        string prefixo = dashboardId + "_";

                        // Re-checks the prefix on the name without extension, because the search
                        // pattern alone can also match names the dashboard id does not start.
                        if (!fileNameManifest.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) continue;

                        string sufixo = fileNameManifest.Substring(prefixo.Length);
                        DateTime criadoEm;

                        // The suffix is read as ddMMyyyyHHmm: two digits of day, two of month,
                        // four of year, two of hour, two of minute. If it does not parse, the
                        // manifest's last write time is used, so such a file still appears in the
                        // list.
                        if (!DateTime.TryParseExact(
                            sufixo,
                            "ddMMyyyyHHmm",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out criadoEm))
                        {
                            criadoEm = System.IO.File.GetLastWriteTime(arquivoManifest);
                        }                        SnapshotManifest manifestoLeitura = null;

                        try
                        {
                            string jsonManifest = System.IO.File.ReadAllText(arquivoManifest, Encoding.UTF8);
                            manifestoLeitura = JsonConvert.DeserializeObject<SnapshotManifest>(jsonManifest);
                        }
                        catch (Exception ex)
                        {
                            // An unreadable manifest is only logged. The item is still listed, and
                            // its DAT files are found by the wildcard search below.
                            grava_log("erro leitura manifest snapshot", ex.ToString(), arquivoManifest, 1);
                        }

                        string arquivoXmlLeitura = Path.Combine(
                            pastaDashboard,
                            fileNameManifest + ".xml"
                        );

                        bool xmlExiste = System.IO.File.Exists(arquivoXmlLeitura);

                        var arquivosSaidaEsperados = new List<string>();

                        // The expected DAT files come from the manifest sources. Sources with a
                        // blank ArquivoDat are ignored.
                        if (manifestoLeitura?.Fontes != null && manifestoLeitura.Fontes.Count > 0)
                        {
                            foreach (SnapshotFonteManifest fonte in manifestoLeitura.Fontes)
                            {
                                if (string.IsNullOrWhiteSpace(fonte.ArquivoDat)) continue;

                                string arquivoDatFonte = Path.Combine(
                                    pastaDashboard,
                                    fonte.ArquivoDat
                                );

                                arquivosSaidaEsperados.Add(arquivoDatFonte);
                            }
                        }

                        if (arquivosSaidaEsperados.Count == 0)
                        {
                            // Without usable manifest sources, every .dat in the folder ending in
                            // `_<suffix>` is taken as belonging to this snapshot.
                            arquivosSaidaEsperados = Directory.GetFiles(
                                pastaDashboard,
                                "*_" + sufixo + ".dat",
                                SearchOption.TopDirectoryOnly
                            ).ToList();
                        }

                        // An empty list counts as incomplete, so Completo needs the XML plus at
                        // least one DAT file, and every listed DAT must exist.
                        bool datsExistem =
                            arquivosSaidaEsperados.Count > 0 &&
                            arquivosSaidaEsperados.All(System.IO.File.Exists);

                        // The size adds up the manifest, the XML and only the DAT files that
                        // exist, so missing files do not make the size calculation throw.
                        long tamanhoBytes = 0;

                        if (System.IO.File.Exists(arquivoManifest))
                        {
                            tamanhoBytes += new FileInfo(arquivoManifest).Length;
                        }

                        if (xmlExiste)
                        {
                            tamanhoBytes += new FileInfo(arquivoXmlLeitura).Length;
                        }

                        foreach (string datFonte in arquivosSaidaEsperados)
                        {
                            if (System.IO.File.Exists(datFonte))
                            {
                                tamanhoBytes += new FileInfo(datFonte).Length;
                            }
                        }

                        lista.Add(new SnapshotListaItem
                        {
                            SnapshotKey = fileNameManifest,
                            Sufixo = sufixo,
                            CriadoEm = criadoEm,
                            QuantidadeArquivos = arquivosSaidaEsperados.Count,
                            TamanhoBytes = tamanhoBytes,
                            Completo = xmlExiste && datsExistem
                        });
                    }
                    catch (Exception ex)
                    {
                        // An exception on one manifest skips only that item; the rest of the
                        // listing goes on.
                        grava_log("erro ao listar arquivo snapshot", ex.ToString(), arquivoManifest, 1);
                    }
                }

                // Sorted newest first. DataFormatada uses the invariant culture, so its format
                // does not depend on the server's locale.
                var itens = lista
                    .OrderByDescending(item => item.CriadoEm)
                    .Select(item => new
                    {
                        item.SnapshotKey,
                        item.Sufixo,
                        item.CriadoEm,
                        DataFormatada = item.CriadoEm.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                        item.QuantidadeArquivos,
                        item.TamanhoBytes,
                        TamanhoFormatado = FormatarTamanhoArquivo(item.TamanhoBytes),
                        item.Completo
                    })
                    .ToList();

                return Json(new
                {
                    success = true,
                    items = itens,
                    totalArquivosAnalisados = arquivos.Length,
                    totalRetornado = itens.Count
                });
            }
            catch (Exception ex)
            {
                grava_log("erro ListarSnapshotsDashboard", ex.ToString(), "", 1);

                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Applies the same single-segment rules as NomeSnapshotValido to a module folder name. It
        /// returns false for blank input, so callers that allow an empty module test for that case
        /// first.
        /// </summary>
        private static bool NomePastaSnapshotValido(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;

            if (valor.Contains("..") || valor.Contains("/") || valor.Contains("\\")) return false;

            return valor.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Picks the dashboard to show, deletes any temporary snapshot dashboard, and clears the
        /// snapshot keys. The result is stored as "dashboardid" when it is not empty.
        /// </summary>
        private string ObterDashboardAtualELimparSnapshotTemporario()
        {
            string pastaDashboards = Path.Combine(
                mpath(""),
                "intranet",
                Session("modulo"),
                "DashboardWeb"
            );

            // With `entrada=sim`, the stored dashboardid and the "dashboard" query are ignored,
            // and only the "dashboardId" query can choose the dashboard.
            bool entradaSnapshotRecarga = string.Equals(Request.Query["entrada"].ToString(), "sim", StringComparison.OrdinalIgnoreCase);

            string dashboardId =
                entradaSnapshotRecarga
                    ? ""
                    : (ContextManager.GetValue("dashboardid") ?? "");

            string dashboardQuery = entradaSnapshotRecarga ? "" : Request.Query["dashboard"].ToString();
            if (string.IsNullOrWhiteSpace(dashboardQuery))
            {
                dashboardQuery = Request.Query["dashboardId"].ToString();
            }

            dashboardQuery = dashboardQuery.Replace("\"", "").Trim();

            // A requested id is accepted only if it is not a temporary snapshot id, has no
            // directory part (GetFileName returns it unchanged), and has an XML file in
            // DashboardWeb.
            if (!string.IsNullOrWhiteSpace(dashboardQuery) && !dashboardQuery.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(dashboardQuery), dashboardQuery, StringComparison.Ordinal) && System.IO.File.Exists(Path.Combine(pastaDashboards, dashboardQuery + ".xml"))) {  dashboardId = dashboardQuery;}

            dashboardId = dashboardId.Replace("\"", "").Trim();

            string temporario =ContextManager.GetValue("snapshot_dashboard_temporario") ?? "";

            string original = ContextManager.GetValue("snapshot_dashboard_original") ?? "";

            // If the current id is a temporary snapshot, the dashboard it was built from is
            // restored from "snapshot_dashboard_original".
            if (dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
            {
                dashboardId = original;
            }

            if (!string.IsNullOrWhiteSpace(temporario) &&
                temporario.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
            {
                // A failed delete is only logged, so the temporary XML can remain while the keys
                // below are still cleared.
                try
                {
                    string arquivoTemporario = Path.Combine(
                        pastaDashboards,
                        temporario + ".xml"
                    );

                    if (System.IO.File.Exists(arquivoTemporario))
                    {
                        System.IO.File.Delete(arquivoTemporario);
                    }
                }
                catch (Exception ex)
                {
                    grava_log("erro limpar snapshot temporario", ex.ToString(), temporario, 1);
                }
            }

            // Cleared on every call, so a snapshot view lasts only until the next time the current
            // dashboard is resolved.
            ContextManager.SetValue("snapshot_dashboard_temporario", "");
            ContextManager.SetValue("snapshot_dashboard_original", "");
            ContextManager.SetValue("snapshot_key", "");

            // A blank, temporary or missing dashboard is replaced by the result of
            // ObtenhaDashboardIdPelaOrdem with argument 1.
            if (string.IsNullOrWhiteSpace(dashboardId) || dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(Path.Combine(pastaDashboards, dashboardId + ".xml"))) { dashboardId = ObtenhaDashboardIdPelaOrdem(mpath(""), 1); }

            if (!string.IsNullOrWhiteSpace(dashboardId)) { ContextManager.SetValue("dashboardid", dashboardId); }

            return dashboardId;
        }

        /// <summary>
        /// Makes sure the starting dashboard is one the user may open. A case-insensitive match
        /// returns the id as spelled in the authorized list; otherwise the first authorized id is
        /// used. For example, with ["Vendas","Compras"], "vendas" gives "Vendas" and "Estoque"
        /// gives "Vendas". An empty authorized list returns the input unchanged without storing it.
        /// </summary>
        private string NormalizarDashboardInicialAutorizado(string dashboardCurrentId, string login, string modulo)
        {
            string pastaDashboards = Path.Combine(
                mpath(""),
                "intranet",
                modulo,
                "DashboardWeb"
            ).Replace("\\", "/");

            var storage = new UserSpecificDataSourceStorage(pastaDashboards, Session("lempresa"), login, modulo, dashboardCurrentId, Session("ativarocultarmodocliente"), Session("adm"));

            IReadOnlyList<string> autorizados = storage.GetAvailableDashboardIdsForCurrentUser();

            if (autorizados.Count == 0)
            {
                return dashboardCurrentId;
            }

            string escolhido = autorizados
                .FirstOrDefault(id =>
                    string.Equals(id, dashboardCurrentId, StringComparison.OrdinalIgnoreCase)
                );

            if (string.IsNullOrWhiteSpace(escolhido))
            {
                escolhido = autorizados.FirstOrDefault() ?? "";
            }

            ContextManager.SetValue("dashboardid", escolhido);

            return escolhido;
        }

        /// <summary>
        /// Reads the first 15 characters as yyyyMMdd_HHmmss (a four-digit year, month, day, an
        /// underscore, then hours, minutes and seconds). A shorter id or a mismatch returns
        /// fallback.
        /// </summary>
        private static DateTime ObterDataSnapshot(string snapshotId, DateTime fallback)
        {
            if (snapshotId.Length >= 15)
            {
                string datePart = snapshotId.Substring(0, 15);
                DateTime parsed;

                if (DateTime.TryParseExact(
                    datePart,
                    "yyyyMMdd_HHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsed))
                {
                    return parsed;
                }
            }

            return fallback;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or gigabytes are reached. For example 1023
        /// gives "1023 B" and 1536 gives "1.5 KB". N1 formats with the current culture, so the
        /// decimal separator follows the server locale.
        /// </summary>
        private static string FormatarTamanhoArquivo(long bytes)
        {
            if (bytes < 1024) return bytes + " B";

            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("N1") + " KB";

            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("N1") + " MB";

            double gb = mb / 1024.0;
            return gb.ToString("N1") + " GB";
        }

        /// <summary>
        /// Turns a saved snapshot into a temporary dashboard. All files are validated first. The
        /// historical XML gets one extract data source per manifest source, pointing at its DAT
        /// file, and is saved under a new `__snapshot__` id. The ids and key are recorded and
        /// returned to the client.
        /// </summary>
        [HttpPost]
        public IActionResult PrepararDashboardSnapshot([FromBody] AbrirSnapshotInput input)        {
            // Declared outside the try block so the catch block can delete a temporary file that
            // was only partly written.
            string arquivoTemporario = "";

            try
            {
                string dashboardOriginal = input?.DashboardId?.Trim() ?? "";
                string snapshotKey = input?.SnapshotKey?.Trim() ?? "";

                // The key check requires the `<dashboard>_<12 digits>` shape, so the key cannot
                // leave the snapshot folder when it is combined into a path.
                if (!NomeSnapshotValido(dashboardOriginal) || !ChaveSnapshotValida(dashboardOriginal, snapshotKey))
                {
                    return Json(new { success = false, message = "Snapshot inválido." });
                }

                string modulo = ContextManager.GetValue("modulo") ?? "";
                if (!string.IsNullOrEmpty(modulo) && !NomePastaSnapshotValido(modulo))
                {
                    return Json(new { success = false, message = "Módulo inválido." });
                }
                string raiz = mpath("");
                string pastaSnapshot = Path.Combine(raiz, "intranet", modulo, "snapshot", dashboardOriginal);
                string arquivoManifest = Path.Combine(pastaSnapshot, snapshotKey + ".snapshot");
                string arquivoXml = Path.Combine(pastaSnapshot, snapshotKey + ".xml");

                if (!System.IO.File.Exists(arquivoManifest))
                {
                    return Json(new { success = false, message = "Arquivo de controle do snapshot não encontrado."});
                }

                if (!System.IO.File.Exists(arquivoXml))
                {
                    return Json(new { success = false, message = "XML histórico do snapshot não encontrado."});
                }

                string jsonManifest = System.IO.File.ReadAllText(arquivoManifest, Encoding.UTF8);
                SnapshotManifest manifest = JsonConvert.DeserializeObject<SnapshotManifest>(jsonManifest);

                if (manifest == null)
                {
                    throw new InvalidOperationException("O arquivo do snapshot é inválido.");
                }
           
                // Rejects a manifest whose stored key differs from the requested key (compared
                // case-insensitively), for example a file copied or renamed from another snapshot.
                if (!string.Equals(manifest.SnapshotKey, snapshotKey, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("O arquivo do snapshot não corresponde à chave informada.");
                }

                if (manifest.Fontes == null || manifest.Fontes.Count == 0)
                {
                    throw new InvalidOperationException("O snapshot não contém fontes de dados.");
                }

                // Every source must have an existing DAT file before anything is written, so a
                // broken snapshot fails without leaving a temporary dashboard behind.
                foreach (SnapshotFonteManifest fonte in manifest.Fontes)
                {
                    if (string.IsNullOrWhiteSpace(fonte.ArquivoDat))
                    {
                        throw new InvalidOperationException("Uma das fontes do snapshot não possui arquivo DAT.");
                    }

                    string arquivoDat = Path.Combine(
                        pastaSnapshot,
                        fonte.ArquivoDat
                    );

                    if (!System.IO.File.Exists(arquivoDat))
                    {
                        throw new FileNotFoundException(
                            "Arquivo de dados não encontrado: " + fonte.ArquivoDat,
                            arquivoDat
                        );
                    }
                }

                string pastaDashboards = Path.Combine(raiz, "intranet", modulo, "DashboardWeb");
                Directory.CreateDirectory(pastaDashboards);
                RemoverDashboardSnapshotTemporarioAnterior(pastaDashboards);

                // The `__snapshot__` prefix is what ObterDashboardAtualELimparSnapshotTemporario
                // looks for when it restores the original dashboard and deletes this file. The 12
                // hex characters come from a new GUID.
                string temporarioId = "__snapshot__" + Guid.NewGuid().ToString("N").Substring(0, 12);
                arquivoTemporario = Path.Combine(pastaDashboards, temporarioId + ".xml");

                using (var dashboard = new DevExpress.DashboardCommon.Dashboard())
                {

                    dashboard.LoadFromXml(arquivoXml);

                    List<SnapshotFonteMapeamento> mapeamentos = CriarMapeamentosSnapshot(manifest, pastaSnapshot);

                    // Numbering starts at 1 and follows manifest order, giving names such as
                    // snapshotExtract001 and snapshot_file_001.
                    int indiceFonte = 0;
                    foreach (SnapshotFonteMapeamento mapa in mapeamentos)
                    {
                        indiceFonte++;

                        string extractComponentName = "snapshotExtract" + indiceFonte.ToString("000");
                        mapa.ExtractComponentName = extractComponentName;

                        // Looks for the historical XML's data source that matches this manifest
                        // source by component name or by name, both case-insensitive. A blank
                        // manifest value never matches, and source types other than the four
                        // handled here are never matched.
                        object fonteOriginal = dashboard.DataSources
                            .Cast<object>()
                            .FirstOrDefault(fonte =>
                            {
                                string componentName = "";
                                string nome = "";

                                if (fonte is DevExpress.DashboardCommon.DashboardSqlDataSource fonteSql)
                                {
                                    componentName = fonteSql.ComponentName ?? "";
                                    nome = fonteSql.Name ?? "";
                                }
                                else if (fonte is DevExpress.DashboardCommon.DashboardObjectDataSource fonteObjeto)
                                {
                                    componentName = fonteObjeto.ComponentName ?? "";
                                    nome = fonteObjeto.Name ?? "";
                                }
                                else if (fonte is DevExpress.DashboardCommon.DashboardExcelDataSource fonteExcel)
                                {
                                    componentName = fonteExcel.ComponentName ?? "";
                                    nome = fonteExcel.Name ?? "";
                                }
                                else if (fonte is DevExpress.DashboardCommon.DashboardExtractDataSource fonteExtract)
                                {
                                    componentName = fonteExtract.ComponentName ?? "";
                                    nome = fonteExtract.Name ?? "";
                                }

                                bool porComponentName =
                                    !string.IsNullOrWhiteSpace(mapa.FonteOriginalComponentName)
                                    &&
                                    string.Equals(
                                        componentName,
                                        mapa.FonteOriginalComponentName,
                                        StringComparison.OrdinalIgnoreCase
                                    );

                                bool porNome =
                                    !string.IsNullOrWhiteSpace(mapa.FonteOriginalNome)
                                    &&
                                    string.Equals(
                                        nome,
                                        mapa.FonteOriginalNome,
                                        StringComparison.OrdinalIgnoreCase
                                    );

                                return porComponentName || porNome;
                            });

                        // The extract source reads the snapshot's DAT file, so the dashboard shows
                        // saved data instead of querying live sources.
                        var dataSourceHistorico =
                            new DevExpress.DashboardCommon.DashboardExtractDataSource(extractComponentName);

                        dataSourceHistorico.Name = extractComponentName;
                        dataSourceHistorico.ComponentName = extractComponentName;
                        dataSourceHistorico.ConnectionName = "snapshot_file_" + indiceFonte.ToString("000");
                        dataSourceHistorico.FileName = mapa.CaminhoDat;

                        // Calculated fields are copied only when the original source was found;
                        // otherwise the extract is added without them.
                        if (fonteOriginal != null)
                        {
                            CopiarCamposCalculadosSnapshot(
                                fonteOriginal,
                                dataSourceHistorico
                            );
                        }

                        // The extract is added beside the original sources, which stay in the
                        // dashboard.
                        dashboard.DataSources.Add(dataSourceHistorico);
                    }

                    dashboard.SaveToXml(arquivoTemporario);
                    // Runs after SaveToXml because it works on the saved file, using each
                    // mapping's ExtractComponentName assigned in the loop above.
                    AjustarReferenciasDashboardSnapshot(arquivoTemporario, mapeamentos);

                    // These keys let later requests map the temporary id back to the real
                    // dashboard and remove the file.
                    ContextManager.SetValue("snapshot_dashboard_original", dashboardOriginal);
                    ContextManager.SetValue("snapshot_dashboard_temporario", temporarioId);
                    ContextManager.SetValue("snapshot_key", snapshotKey);

                    return Json(new
                    {
                        success = true,
                        dashboardId = temporarioId,
                        dashboardOriginal = dashboardOriginal,
                        snapshotKey = snapshotKey,
                        dashboardState = manifest.DashboardState ?? ""
                    });
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Deletion errors are swallowed so that the original exception is the one
                    // logged and returned.
                    if (!string.IsNullOrWhiteSpace(arquivoTemporario) && System.IO.File.Exists(arquivoTemporario))
                    {
                        System.IO.File.Delete(arquivoTemporario);
                    }
                }
                catch
                {
                }

                grava_log("erro PrepararDashboardSnapshot", ex.ToString(), "", 1);

                return Json(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Builds one mapping per manifest source, in manifest order, which the caller relies on
        /// for its numbering. DataMember is copied from the manifest, and a blank DataMember sets
        /// AceitarQualquerDataMember. Fontes must be non-null; PrepararDashboardSnapshot checks
        /// that first. ExtractComponentName is filled in later by the caller.
        /// </summary>
        private static List<SnapshotFonteMapeamento> CriarMapeamentosSnapshot(
            SnapshotManifest manifest,
            string pastaSnapshot)
        {
            var lista = new List<SnapshotFonteMapeamento>();

            foreach (SnapshotFonteManifest fonte in manifest.Fontes)
            {
                string caminhoDat = Path.Combine(
                    pastaSnapshot,
                    fonte.ArquivoDat
                );

                lista.Add(new SnapshotFonteMapeamento
                {
                    FonteOriginalComponentName = fonte.ComponentName,
                    FonteOriginalNome = fonte.FonteNome,
                    DataMember = fonte.DataMember,
                    CaminhoDat = caminhoDat,
                    AceitarQualquerDataMember = string.IsNullOrWhiteSpace(fonte.DataMember)
                });
            }

            return lista;
        }
    }
}

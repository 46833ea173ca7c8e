/*
 * Lets a user browse uploaded PDF records of an accounting-indicators module through WhatsApp
 * menus, and serves the presentation page linked from those menus. Records are read from a JSON
 * file and filtered by the user's access. Each menu entry is a string "label|prefix|key|action",
 * and ProcessarOpcaoCentralContabilWhatsAsync turns a chosen entry into a reply text plus the next
 * list of entries. The path runs from company group to document group to month, then to the tabs:
 * indicators, executive summary or presentation. For a presentation, a random token is stored in
 * SQLite with a 24-hour expiry, and ApresentacaoCentralContabilWhats checks that token and the
 * user's access again before rendering the HTML.
 */
using ExcelDataReader;
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FormUrlEncodedContent = System.Net.Http.FormUrlEncodedContent;
using JsonSerializer = System.Text.Json.JsonSerializer;
using StringContent = System.Net.Http.StringContent;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class envioWhats : BaseController
    {
        /// <summary>
        /// Marker placed in the second field of every option string built here.
        /// TentarLerOpcaoCentralContabilWhats compares it ordinally, so options from other menus
        /// are not taken as this module's.
        /// </summary>
        private const string PrefixoOpcaoCentralContabilWhats = "__CENTRAL_CONTABIL__";
        /// <summary>
        /// Footer appended to every menu and to the presentation reply, and, through
        /// LimitarMensagemCentralContabilWhats, to truncated texts.
        /// </summary>
        private const string RodapeCentralContabilWhats = "🏠 *MENU*  •  🔙 *VOLTAR*  •  🚪 *FIM*";
        private const string CodigoMenuSuporteIA = "__SUPORTE_IA__";
        private const string CodigoMenuAberturaChamados = "__SUPORTE_CHAMADOS__";
        private const string CodigoMenuAtendimentoUrgente = "__SUPORTE_URGENTE__";
        private const string CodigoManualInteligenciaArtificial = "__MANUAL_IA__";
        private const string CodigoManualWhatsApp = "__MANUAL_WHATSAPP__";
        private const string CodigoManualLinux = "__MANUAL_LINUX__";
        private const string CodigoManualWindows = "__MANUAL_WINDOWS__";
        private const string CodigoManualOutros = "__MANUAL_OUTROS__";
        private const string LinkAberturaChamados = "https://portal.suporte.example/Login";
        private const string LinkManualWeb = "https://manuais.suporte.example/Manuais/";

        /// <summary>
        /// Returns true when the "tipomodulo" value read by readap names one of the two modules,
        /// ignoring case; otherwise it falls back to matching the project name.
        /// </summary>
        private bool EhProjetoCentralContabil(string empresa, string projeto)
        {
            string modulo = readap("tipomodulo", projeto, empresa).Trim();
            if (string.Equals(modulo, "IndicadoresEmpresariais", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(modulo, "CentralContabil", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // FormD splits accented letters into a base letter plus combining marks, and the regex
            // then drops those marks, spaces and punctuation. "Central Contábil" thus becomes
            // "centralcontabil". A null project becomes empty and matches nothing.
            var nomeNormalizado = Regex.Replace((projeto ?? "").Normalize(NormalizationForm.FormD), "[^a-zA-Z0-9]", "").ToLowerInvariant();
            return nomeNormalizado == "indicadoresempresariais" ||
                   nomeNormalizado == "indicadorescontabeis" ||
                   nomeNormalizado == "centralcontabil";
        }

        /// <summary>
        /// Builds the first menu level from the records the login can open, newest first. Companies
        /// are grouped by trimmed name, ignoring case, and a blank company sorts after the named
        /// ones.
        /// </summary>
        private List<string> MontarOpcoesCentralContabilWhats(string empresa, string modulo, string login)
        {
            var documentos = LerRegistrosCentralContabilWhats(empresa, modulo)
                .Where(registro => ObterAcessoCentralContabilWhats(registro, login) != null)
                .OrderByDescending(registro => registro.DataHora)
                .ToList();

            var empresas = documentos
                .GroupBy(registro => (registro.EmpresaDocumento ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(grupo => string.IsNullOrWhiteSpace(grupo.Key) ? 1 : 0)
                .ThenBy(grupo => grupo.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With one company or none, the company step is skipped and the document list is
            // returned directly. No accessible records yields an empty list.
            if (empresas.Count > 1)
            {
                return empresas
                    .Select(grupo =>
                    {
                        var chave = string.IsNullOrWhiteSpace(grupo.Key) ? "Empresa não informada" : LimparRotuloCentralContabilWhats(grupo.Key);
                        // The company name is encoded as the key so that characters in it such as
                        // '|' cannot add fields to the option string. Only the visible label is
                        // cleaned.
                        return chave + "|" + PrefixoOpcaoCentralContabilWhats + "|" + CodificarChaveCentralContabilWhats(grupo.Key) + "|grupo_empresa";
                    })
                    .ToList();
            }

            return MontarDocumentosCentralContabilWhats(documentos);
        }

        /// <summary>
        /// One option per company plus file-name pair, sorted by file name. The label comes from
        /// the newest record in the group, using its friendly name when set and otherwise the file
        /// name.
        /// </summary>
        private static List<string> MontarDocumentosCentralContabilWhats(IEnumerable<PdfUploadRecord> registros)
        {
            return registros
                .GroupBy(registro => new { Empresa = (registro.EmpresaDocumento ?? "").Trim(), Documento = registro.NomeArquivo ?? "Documento" })
                .OrderBy(grupo => grupo.Key.Documento, StringComparer.OrdinalIgnoreCase)
                .Select(grupo =>
                {
                    var ultimo = grupo.OrderByDescending(registro => registro.DataHora).First();
                    var nome = string.IsNullOrWhiteSpace(ultimo.NomeAmigavel) ? ultimo.NomeArquivo : ultimo.NomeAmigavel;
                    // Unit separator 0x1F joins company and file into one key, for example "Acme"
                    // and "balanco.pdf" give "Acme\x1fbalanco.pdf". The grupo_documento branch
                    // splits the key on its first separator.
                    var chave = grupo.Key.Empresa + "\x1f" + grupo.Key.Documento;
                    return LimparRotuloCentralContabilWhats(nome) + "|" + PrefixoOpcaoCentralContabilWhats + "|" + CodificarChaveCentralContabilWhats(chave) + "|grupo_documento";
                })
                .ToList();
        }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
        /// dropped, so the key never contains '|'. For example "ab" gives "YWI=", which becomes
        /// "YWI".
        /// </summary>
        private static string CodificarChaveCentralContabilWhats(string valor)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(valor ?? ""))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static string DecodificarChaveCentralContabilWhats(string valor)
        {
            var base64 = (valor ?? "").Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of four: a length of 3 gets one '=' and a length of 4
            // gets none. A malformed key makes Convert.FromBase64String throw, and the callers
            // catch that.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Capitalises the pt-BR month name and appends the year, so month 3 yields "Março/"
        /// followed by the four-digit year.
        /// </summary>
        private static string RotuloMesAnoCentralContabilWhats(DateTime data)
        {
            var mes = CultureInfo.GetCultureInfo("pt-BR").DateTimeFormat.GetMonthName(data.Month);
            return char.ToUpper(mes[0], CultureInfo.GetCultureInfo("pt-BR")) + mes.Substring(1) + "/" + data.Year;
        }

        /// <summary>
        /// Keeps records with the same file and trimmed company name, both compared ignoring case,
        /// that the login can access. It then keeps the newest record per month. The "yyyy-MM" keys
        /// sort as text in calendar order, so the newest month comes first.
        /// </summary>
        private List<string> MontarMesesDocumentoCentralContabilWhats(string empresa, string modulo, string login, string empresaDocumento, string nomeArquivo)
        {
            return LerRegistrosCentralContabilWhats(empresa, modulo)
                .Where(registro =>
                    string.Equals(registro.NomeArquivo, nomeArquivo, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((registro.EmpresaDocumento ?? "").Trim(), empresaDocumento, StringComparison.OrdinalIgnoreCase) &&
                    ObterAcessoCentralContabilWhats(registro, login) != null)
                .GroupBy(registro => registro.DataHora.ToString("yyyy-MM", CultureInfo.InvariantCulture))
                .OrderByDescending(grupo => grupo.Key)
                .Select(grupo => grupo.OrderByDescending(registro => registro.DataHora).First())
                .Select(registro => RotuloMesAnoCentralContabilWhats(registro.DataHora) + "|" + PrefixoOpcaoCentralContabilWhats + "|" + registro.Id + "|documento")
                .ToList();
        }

        /// <summary>
        /// Adds only the tabs the access flags allow, in a fixed order. The list can be empty, and
        /// the caller turns that into an explanatory message.
        /// </summary>
        private static List<string> MontarAbasCentralContabilWhats(PdfUploadRecord registro, PdfDocumentAccess acesso)
        {
            var opcoes = new List<string>();
            if (acesso.VerIndicadores)
            {
                opcoes.Add("Indicadores|" + PrefixoOpcaoCentralContabilWhats + "|" + registro.Id + "|indicadores");
            }

            if (acesso.VerResumo)
            {
                opcoes.Add("Resumo executivo|" + PrefixoOpcaoCentralContabilWhats + "|" + registro.Id + "|resumo");
            }

            if (acesso.VerApresentacao)
            {
                opcoes.Add("Apresentação — visualizar e baixar PDF|" + PrefixoOpcaoCentralContabilWhats + "|" + registro.Id + "|apresentacao");
            }

            return opcoes;
        }

        /// <summary>
        /// Swaps '|' for '-' so a label cannot shift the option fields. Line breaks become spaces
        /// so each numbered entry stays on one line. Null becomes "Documento".
        /// </summary>
        private static string LimparRotuloCentralContabilWhats(string valor)
        {
            return (valor ?? "Documento").Replace("|", "-").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string NomeExibicaoCentralContabilWhats(PdfUploadRecord registro)
        {
            // Uses the friendly name when it is not blank, otherwise the file name, and cleans the
            // result like any other label.
            return LimparRotuloCentralContabilWhats(string.IsNullOrWhiteSpace(registro?.NomeAmigavel) ? registro?.NomeArquivo : registro.NomeAmigavel);
        }

        /// <summary>
        /// Reads the file again on every call, with no cache. A missing file or a JSON null gives
        /// an empty list. Any read or parse error is logged and also gives an empty list, so
        /// callers see "no documents" rather than an exception.
        /// </summary>
        private List<PdfUploadRecord> LerRegistrosCentralContabilWhats(string empresa, string modulo)
        {
            try
            {
                var caminho = Path.Combine(mpath(empresa), "intranet", modulo, "uploads", "registros.json");
                if (!System.IO.File.Exists(caminho))
                {
                    return new List<PdfUploadRecord>();
                }

                return System.Text.Json.JsonSerializer.Deserialize<List<PdfUploadRecord>>(System.IO.File.ReadAllText(caminho)) ?? new List<PdfUploadRecord>();
            }
            catch (Exception ex)
            {
                grava_log_whats("Erro ao ler Indicadores Empresariais no WhatsApp", ex.Message, modulo, "", "");
                return new List<PdfUploadRecord>();
            }
        }

        /// <summary>
        /// The owner, whose Usuario equals the login ignoring case, gets an object with every
        /// permission. Any other login gets the first matching share entry or null. A blank login
        /// always gets null, which filters out every record.
        /// </summary>
        private static PdfDocumentAccess ObterAcessoCentralContabilWhats(PdfUploadRecord registro, string login)
        {
            if (registro == null || string.IsNullOrWhiteSpace(login))
            {
                return null;
            }

            if (string.Equals(registro.Usuario, login, StringComparison.OrdinalIgnoreCase))
            {
                return new PdfDocumentAccess
                {
                    Login = login,
                    VerDocumento = true,
                    VerIndicadores = true,
                    VerResumo = true,
                    VerApresentacao = true,
                    EditarNotas = true,
                    Reprocessar = true,
                    GerarApresentacao = true
                };
            }

            // A null share list is treated as empty, so a record with no shares is visible only to
            // its owner.
            return (registro.Compartilhamentos ?? new List<PdfDocumentAccess>())
                .FirstOrDefault(item => string.Equals(item.Login, login, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Requires at least four fields with the exact marker in field 1. For example "Resumo
        /// executivo|__CENTRAL_CONTABIL__|abc|resumo" yields docId "abc" and acao "resumo". Returns
        /// false when either value is blank after trimming.
        /// </summary>
        private static bool TentarLerOpcaoCentralContabilWhats(string opcao, out string docId, out string acao)
        {
            docId = "";
            acao = "";
            var partes = (opcao ?? "").Split('|');
            if (partes.Length < 4 || !string.Equals(partes[1], PrefixoOpcaoCentralContabilWhats, StringComparison.Ordinal))
            {
                return false;
            }

            docId = partes[2].Trim();
            acao = partes[3].Trim().ToLowerInvariant();
            return docId.Length > 0 && acao.Length > 0;
        }

        /// <summary>
        /// Dispatches on acao. The two group actions decode docId as an encoded key, and every
        /// other action treats docId as a record Id. Access is recomputed from the file each time,
        /// so an option sent earlier cannot reach a record whose share has since been removed. A
        /// null option list means no further menu.
        /// </summary>
        private async Task<ResultadoCentralContabilWhats> ProcessarOpcaoCentralContabilWhatsAsync(string empresa, string modulo, string login, string docId, string acao)
        {
            if (acao == "grupo_empresa")
            {
                string empresaDocumento;
                try
                {
                    empresaDocumento = DecodificarChaveCentralContabilWhats(docId);
                }
                catch
                {
                    // Any decoding failure, including bad Base64 or invalid padding, ends here
                    // instead of propagating.
                    return new ResultadoCentralContabilWhats("❌ Empresa inválida.", null);
                }

                var docsEmpresa = LerRegistrosCentralContabilWhats(empresa, modulo)
                    .Where(registro =>
                        string.Equals((registro.EmpresaDocumento ?? "").Trim(), empresaDocumento, StringComparison.OrdinalIgnoreCase) &&
                        ObterAcessoCentralContabilWhats(registro, login) != null);
                var opcoesEmpresa = MontarDocumentosCentralContabilWhats(docsEmpresa);
                var nomeEmpresa = string.IsNullOrWhiteSpace(empresaDocumento) ? "Empresa não informada" : LimparRotuloCentralContabilWhats(empresaDocumento);
                var msgEmpresa = opcoesEmpresa.Count == 0
                    ? "ℹ️ Nenhum documento disponível para esta empresa."
                    : "🏢 *" + nomeEmpresa + " — selecione um documento*" + vbline + vbline + FormatarOpcoesCentralContabilWhats(opcoesEmpresa);
                return new ResultadoCentralContabilWhats(msgEmpresa, opcoesEmpresa);
            }

            if (acao == "grupo_documento")
            {
                string chaveDocumento;
                try
                {
                    chaveDocumento = DecodificarChaveCentralContabilWhats(docId);
                }
                catch
                {
                    return new ResultadoCentralContabilWhats("❌ Documento inválido.", null);
                }

                // Splitting into at most two parts keeps any further 0x1F inside the file name. A
                // key without a separator is read as a bare file name with an empty company.
                var chaveInterna = chaveDocumento.Split('\x1f', 2);
                var empresaDoc = chaveInterna.Length > 1 ? chaveInterna[0] : "";
                var nomeDoc = chaveInterna.Length > 1 ? chaveInterna[1] : chaveInterna[0];
                var meses = MontarMesesDocumentoCentralContabilWhats(empresa, modulo, login, empresaDoc, nomeDoc);
                // When the document exists for a single month only, the month menu is skipped and
                // the call recurses with "documento" to show that record's tabs directly.
                if (meses.Count == 1 && TentarLerOpcaoCentralContabilWhats(meses[0], out var docMes, out _))
                {
                    var resultadoMes = await ProcessarOpcaoCentralContabilWhatsAsync(empresa, modulo, login, docMes, "documento");
                    return resultadoMes;
                }

                var mensagemMes = meses.Count == 0
                    ? "ℹ️ Nenhuma competência disponível para este documento."
                    : "📂 *" + LimparRotuloCentralContabilWhats(nomeDoc) + " — selecione o mês/ano*" + vbline + vbline + FormatarOpcoesCentralContabilWhats(meses);
                return new ResultadoCentralContabilWhats(mensagemMes, meses);
            }

            // Looks up the record by exact Id, then checks the login's access. Both a missing
            // record and missing access give the same reply.
            var registro = LerRegistrosCentralContabilWhats(empresa, modulo).FirstOrDefault(item => item.Id == docId);
            var acesso = registro == null ? null : ObterAcessoCentralContabilWhats(registro, login);
            if (registro == null || acesso == null)
            {
                return new ResultadoCentralContabilWhats("❌ Documento não encontrado ou sem permissão de acesso.", null);
            }

            if (acao == "documento")
            {
                var abas = MontarAbasCentralContabilWhats(registro, acesso);
                var mensagemDocumento = abas.Count == 0
                    ? "ℹ️ Nenhuma informação deste documento foi liberada para o seu usuário."
                    : "📄 *" + NomeExibicaoCentralContabilWhats(registro) + " — selecione uma informação*" + vbline + vbline + FormatarOpcoesCentralContabilWhats(abas);
                return new ResultadoCentralContabilWhats(mensagemDocumento, abas);
            }

            if (acao == "indicadores")
            {
                // Each tab checks its own flag again, because a tab option can be replayed after
                // the user's permissions change.
                if (!acesso.VerIndicadores) return new ResultadoCentralContabilWhats("❌ Você não possui permissão para consultar os indicadores.", null);
                var indicadores = UltimaAnaliseCentralContabilWhats(registro, "indicadores");
                return new ResultadoCentralContabilWhats(indicadores == null ? "ℹ️ Os indicadores ainda não foram processados." : FormatarIndicadoresCentralContabilWhats(registro, indicadores), null);
            }

            if (acao == "resumo")
            {
                if (!acesso.VerResumo) return new ResultadoCentralContabilWhats("❌ Você não possui permissão para consultar o resumo executivo.", null);
                var resumo = UltimaAnaliseCentralContabilWhats(registro, "executiva");
                return new ResultadoCentralContabilWhats(resumo == null ? "ℹ️ O resumo executivo ainda não foi processado." : FormatarResumoCentralContabilWhats(registro, resumo), null);
            }

            if (acao == "apresentacao")
            {
                if (!acesso.VerApresentacao) return new ResultadoCentralContabilWhats("❌ Você não possui permissão para consultar a apresentação.", null);
                if (string.IsNullOrWhiteSpace(registro.ResultadoApresentacao)) return new ResultadoCentralContabilWhats("ℹ️ A apresentação ainda não foi gerada.", null);
                // The "N" format gives 32 lowercase hex characters, which is the exact shape the
                // endpoint's regex accepts.
                var token = Guid.NewGuid().ToString("N");
                // The link record holds everything the endpoint needs to find and re-authorise the
                // document, with an expiry 24 hours after now in UTC.
                var link = new LinkApresentacaoCentralContabilWhats { Empresa = empresa, Modulo = modulo, DocId = registro.Id, Login = login, ExpiraEmUtc = DateTime.UtcNow.AddHours(24) };
                set_sqlite("central_contabil_apresentacao_" + token, Newtonsoft.Json.JsonConvert.SerializeObject(link), System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "");
                // Built from the current request's scheme, host and path base, so the URL points
                // at the host that handled this request.
                var url = Request.Scheme + "://" + Request.Host + Request.PathBase + "/envioWhats/ApresentacaoCentralContabilWhats?token=" + Uri.EscapeDataString(token);
                return new ResultadoCentralContabilWhats("📄 *Apresentação contábil*" + vbline + NomeExibicaoCentralContabilWhats(registro) + vbline + vbline + "Abra o link para visualizar e baixar em PDF:" + vbline + url + vbline + vbline + "⏱️ Link válido por 24 horas." + vbline + vbline + RodapeCentralContabilWhats, null);
            }

            return new ResultadoCentralContabilWhats("❌ Opção de Indicadores Empresariais inválida.", null);
        }

        private string FormatarOpcoesCentralContabilWhats(List<string> opcoes)
        {
            // Numbers the entries from 1 in list order and shows only field 0, the label, of each
            // entry.
            return string.Join(vbline, opcoes.Select((item, indice) => (indice + 1).ToString(CultureInfo.InvariantCulture) + ". " + item.Split('|')[0])) +
                   vbline + vbline + RodapeCentralContabilWhats;
        }

        /// <summary>
        /// Newest analysis whose Modo matches, ignoring case. Returns null when there is none or
        /// when Analises is null.
        /// </summary>
        private static PdfAnalysisRecord UltimaAnaliseCentralContabilWhats(PdfUploadRecord registro, string modo)
        {
            return (registro.Analises ?? new List<PdfAnalysisRecord>())
                .Where(item => string.Equals(item.Modo, modo, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.DataHora)
                .FirstOrDefault();
        }

        /// <summary>
        /// For each entry in "indicators" with a non-blank name, writes the name and optional
        /// rating, up to three values joined by "; ", and the insight. Take(3) runs before blanks
        /// are dropped, so a blank among the first three means fewer values are shown. Any parse
        /// failure returns a fixed error text.
        /// </summary>
        private string FormatarIndicadoresCentralContabilWhats(PdfUploadRecord registro, PdfAnalysisRecord analise)
        {
            try
            {
                var json = JObject.Parse(analise.Resultado ?? "{}");
                var texto = new StringBuilder();
                texto.Append("📊 *Indicadores — ").Append(NomeExibicaoCentralContabilWhats(registro)).Append('*').Append(vbline);

                foreach (var item in (json["indicators"] as JArray ?? new JArray()))
                {
                    var nome = item?["name"]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(nome)) continue;
                    var resultado = item?["rating"]?.ToString()?.Trim();
                    var valores = (item?["values"] as JArray ?? new JArray()).Take(3)
                        .Select(valor => valor?.ToString()?.Trim())
                        .Where(v => !string.IsNullOrWhiteSpace(v));
                    texto.Append(vbline).Append("• *").Append(nome).Append('*');
                    if (!string.IsNullOrWhiteSpace(resultado)) texto.Append(" — ").Append(resultado);
                    var valoresTexto = string.Join("; ", valores);
                    if (!string.IsNullOrWhiteSpace(valoresTexto)) texto.Append(vbline).Append("  ").Append(valoresTexto);
                    var impacto = item?["insight"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(impacto)) texto.Append(vbline).Append("  ").Append(impacto);
                }

                texto.Append(vbline).Append(vbline).Append(RodapeCentralContabilWhats);
                return LimitarMensagemCentralContabilWhats(texto.ToString());
            }
            catch
            {
                return "❌ Os indicadores salvos não possuem um formato válido.";
            }
        }

        private string FormatarResumoCentralContabilWhats(PdfUploadRecord registro, PdfAnalysisRecord analise)
        {
            try
            {
                var json = JObject.Parse(analise.Resultado ?? "{}");
                var texto = new StringBuilder();
                texto.Append("📈 *Resumo executivo — ").Append(NomeExibicaoCentralContabilWhats(registro)).Append('*').Append(vbline);

                // Sections appear only when their JSON field is present and not blank. The order
                // is summary, health block, alerts, then recommendations.
                var resumo = json["executiveSummary"]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(resumo)) texto.Append(vbline).Append(resumo).Append(vbline);

                if (json["healthAssessment"] is JObject saude)
                {
                    var nota = saude["score"]?.ToString()?.Trim();
                    var conceito = saude["label"]?.ToString()?.Trim();
                    // A score "7" with label "Boa" gives "7 de 10 — Boa". With only a label, " de
                    // 10" is left out and the line starts with the dash.
                    if (!string.IsNullOrWhiteSpace(nota) || !string.IsNullOrWhiteSpace(conceito))
                        texto.Append(vbline).Append("🩺 *Saúde da empresa:* ").Append(nota).Append(string.IsNullOrWhiteSpace(nota) ? "" : " de 10").Append(string.IsNullOrWhiteSpace(conceito) ? "" : " — " + conceito).Append(vbline);
                    var leitura = saude["summary"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(leitura)) texto.Append(leitura).Append(vbline);
                }

                AcrescentarListaCentralContabilWhats(texto, "⚠️ *Pontos de atenção*", json["alerts"] as JArray);
                AcrescentarListaCentralContabilWhats(texto, "✅ *Ações recomendadas*", json["recommendations"] as JArray);
                texto.Append(vbline).Append(RodapeCentralContabilWhats);
                return LimitarMensagemCentralContabilWhats(texto.ToString());
            }
            catch
            {
                return "❌ O resumo executivo salvo não possui um formato válido.";
            }
        }

        /// <summary>
        /// Writes nothing for a null or empty array and lists at most the first eight items.
        /// </summary>
        private void AcrescentarListaCentralContabilWhats(StringBuilder texto, string titulo, JArray itens)
        {
            if (itens == null || itens.Count == 0) return;
            texto.Append(vbline).Append(titulo).Append(vbline);
            foreach (var item in itens.Take(8)) texto.Append("• ").Append(item?.ToString()?.Trim()).Append(vbline);
        }

        /// <summary>
        /// Texts of up to 3900 characters pass unchanged. A longer text is cut to 3900 minus the
        /// suffix length, trailing whitespace is trimmed, and the suffix is appended, so the result
        /// stays at or under 3900 characters.
        /// </summary>
        private static string LimitarMensagemCentralContabilWhats(string texto)
        {
            if (texto.Length <= 3900) return texto;
            var sufixo = Environment.NewLine + Environment.NewLine + "… conteúdo resumido para envio no WhatsApp." + Environment.NewLine + RodapeCentralContabilWhats;
            return texto.Substring(0, Math.Max(0, 3900 - sufixo.Length)).TrimEnd() + sufixo;
        }

        /// <summary>
        /// Opened from the link sent over WhatsApp. NoStore keeps the token page out of caches.
        /// </summary>
        [HttpGet]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> ApresentacaoCentralContabilWhats(string token)
        {
            // Rejects anything that is not 32 hex characters before touching SQLite.
            if (string.IsNullOrWhiteSpace(token) || !Regex.IsMatch(token, "^[a-f0-9]{32}$", RegexOptions.IgnoreCase))
            {
                return BadRequest("Link inválido.");
            }

            LinkApresentacaoCentralContabilWhats link;
            try
            {
                // A missing or unreadable stored value is treated as no link, which leads to the
                // 410 reply below.
                link = Newtonsoft.Json.JsonConvert.DeserializeObject<LinkApresentacaoCentralContabilWhats>(get_sqlite("central_contabil_apresentacao_" + token));
            }
            catch
            {
                link = null;
            }

            // Unknown and expired tokens both get 410 Gone. The entry is not removed here, so a
            // valid link can be opened repeatedly until it expires.
            if (link == null || link.ExpiraEmUtc < DateTime.UtcNow)
            {
                return StatusCode(410, "Este link expirou. Solicite novamente pelo WhatsApp.");
            }

            var registro = LerRegistrosCentralContabilWhats(link.Empresa, link.Modulo).FirstOrDefault(item => item.Id == link.DocId);
            var acesso = registro == null ? null : ObterAcessoCentralContabilWhats(registro, link.Login);
            // Access is checked again when the page is opened, so a removed share, a lost
            // presentation permission or a cleared presentation gives 403 even with a valid token.
            if (registro == null || acesso?.VerApresentacao != true || string.IsNullOrWhiteSpace(registro.ResultadoApresentacao))
            {
                return StatusCode(403, "A apresentação não está mais disponível para este usuário.");
            }

            try
            {
                // Rendering errors are logged with the full exception text and the record Id, and
                // the user gets a plain 500 message.
                var html = await ConstruirDocumentoApresentacao(link.Empresa, registro);
                return Content(html, "text/html", Encoding.UTF8);
            }
            catch (Exception erro)
            {
                grava_log_whats("Erro ao abrir apresentação de Indicadores Empresariais", erro.ToString(), registro.Id, "", "");
                return StatusCode(500, "Não foi possível abrir a apresentação.");
            }
        }
    }
}

/*
 * Handles HTTP actions for uploaded document analyses and web dashboards. A batch import reads a
 * ZIP of JSON analysis results, checks the whole batch against the upload records and file hashes,
 * and then writes all of them in one save. Analyze queues a Gemini analysis in a static in-memory
 * job store, runs it on a background task, and returns the job id at once; the model's answer then
 * goes through a fixed chain of JSON normalizers before it is stored. Other actions delete an
 * upload, duplicate a dashboard (XML, formatting folder, ini sections and panel state), toggle a
 * data source's rotation, set a cookie and record view statistics. Every read-modify-write of the
 * upload records here is wrapped in PdfAnalysisStoreLock.
 */
using TelleNo.Services;
using BIWebIA;
using DevExpress.AspNetCore.Reporting;
using DevExpress.XtraCharts;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RestSharp;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Static because ASP.NET Core creates a controller instance per request, so only a shared
        /// object can serialize them. Each LerRegistros/SalvarRegistros cycle below runs inside
        /// this lock, so two requests cannot both load the list and then overwrite each other's
        /// save.
        /// </summary>
        private static readonly object PdfAnalysisStoreLock = new object();

        /// <summary>
        /// The import is all-or-nothing. Every envelope is parsed and validated, and every record
        /// is matched, permission-checked and hash-checked before any record changes. Any failure
        /// returns before SalvarRegistros, so nothing from the batch is stored.
        /// </summary>
        [HttpPost]
        [RequestSizeLimit(25000000)]
        public async System.Threading.Tasks.Task<IActionResult> ImportarResultadoAnaliseLoteCentralContabil(IFormFile arquivo)
        {
            // Repeats the 25,000,000-byte cap of the attribute and also rejects an empty upload.
            if (arquivo == null || arquivo.Length == 0 || arquivo.Length > 25000000)
                return BadRequest("Selecione o arquivo resultado-central-contabil-lote.zip válido.");

            // All envelopes are parsed in full before any validation, so one bad file rejects the
            // batch without touching records.
            var envelopes = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            try
            {
                // The upload is buffered in memory so the archive can be read from a seekable
                // stream. Position is reset after the copy, otherwise reading would start at the
                // end of the stream.
                using (var memoria = new System.IO.MemoryStream())
                {
                    await arquivo.CopyToAsync(memoria);
                    memoria.Position = 0;
                    using (var zip = new System.IO.Compression.ZipArchive(memoria, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        // Only entries under "resultados/" with a .json extension count, compared
                        // case-insensitively. For example, "Resultados/a.JSON" counts, while
                        // "resultados/a.txt" and a root-level "b.json" are ignored.
                        var entradas = zip.Entries.Where(item => item.FullName.StartsWith("resultados/", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(System.IO.Path.GetExtension(item.FullName), ".json", StringComparison.OrdinalIgnoreCase)).ToList();
                        // The batch must hold between 1 and 20 matching entries.
                        if (entradas.Count == 0 || entradas.Count > 20)
                            return BadRequest("O ZIP deve conter de 1 a 20 arquivos JSON dentro da pasta resultados.");
                        foreach (var entrada in entradas)
                        {
                            // Entry.Length is the uncompressed size, so each result is limited to
                            // 1 to 1,500,000 bytes before it is decompressed and parsed.
                            if (entrada.Length <= 0 || entrada.Length > 1500000)
                                return BadRequest("Um dos resultados do lote possui tamanho inválido.");
                            // UTF-8 is used with byte-order-mark detection. JObject.Parse throws
                            // when the top level is not an object, and that lands in the catch
                            // below.
                            using (var reader = new System.IO.StreamReader(entrada.Open(), System.Text.Encoding.UTF8, true))
                                envelopes.Add(Newtonsoft.Json.Linq.JObject.Parse(await reader.ReadToEndAsync()));
                        }
                    }
                }
            }
            catch
            {
                // A corrupt archive, invalid JSON and a non-object top level all end in this same
                // 400.
                return BadRequest("O arquivo não contém um lote de resultados JSON válido.");
            }

            // A missing documentId becomes "", which IsNullOrWhiteSpace rejects. Duplicates are
            // found with ordinal comparison, so "abc" and "ABC" count as different ids.
            var identificadores = envelopes.Select(item => item.Value<string>("documentId") ?? "").ToList();
            if (identificadores.Any(string.IsNullOrWhiteSpace) || identificadores.Distinct(StringComparer.Ordinal).Count() != identificadores.Count)
                return BadRequest("O lote contém identificadores ausentes ou duplicados.");

            foreach (var envelope in envelopes)
            {
                // Each envelope must have formatVersion 1, mode "completa" in any casing, and an
                // "analysis" object.
                var analysis = envelope["analysis"] as Newtonsoft.Json.Linq.JObject;
                if (envelope.Value<int?>("formatVersion") != 1 || !string.Equals(envelope.Value<string>("mode"), "completa", StringComparison.OrdinalIgnoreCase) || analysis == null)
                    return BadRequest("Um dos arquivos não possui o envelope esperado.");
                var indicadores = analysis["indicators"] as Newtonsoft.Json.Linq.JArray;
                var periodos = analysis["periods"] as Newtonsoft.Json.Linq.JArray;
                // The periods array may be empty but holds at most 60 items. Indicators must
                // number 1 to 200. A non-blank executiveSummary and a presentation object are also
                // required.
                if (periodos == null || periodos.Count > 60 || indicadores == null || indicadores.Count == 0 || indicadores.Count > 200
                    || string.IsNullOrWhiteSpace(analysis.Value<string>("executiveSummary")) || !(analysis["presentation"] is Newtonsoft.Json.Linq.JObject))
                    return BadRequest("Um dos resultados não contém Indicadores, Resumo executivo e Apresentação completos.");
                // Each object indicator needs a non-blank name and a "values" array of at most 60
                // items. Non-object items in the indicators array are skipped by OfType rather
                // than rejected.
                if (indicadores.OfType<Newtonsoft.Json.Linq.JObject>().Any(indicador => string.IsNullOrWhiteSpace(indicador.Value<string>("name"))
                    || !(indicador["values"] is Newtonsoft.Json.Linq.JArray valores && valores.Count <= 60)))
                    return BadRequest("Um dos resultados contém indicador inválido.");
                // The compact serialization of each analysis is capped at 500,000 characters.
                if (analysis.ToString(Newtonsoft.Json.Formatting.None).Length > 500000)
                    return BadRequest("Um dos resultados excede o tamanho permitido.");
            }

            var usuario = Session("login");
            lock (PdfAnalysisStoreLock)
            {
                // Records are read inside the lock, and the loop below only checks and collects
                // targets, so a permission, file or hash failure leaves the list unsaved.
                var registros = LerRegistros();
                var destinos = new System.Collections.Generic.List<(PdfUploadRecord registro, Newtonsoft.Json.Linq.JObject analysis)>();
                foreach (var envelope in envelopes)
                {
                    // The record is matched by exact, case-sensitive Id.
                    var registro = registros.FirstOrDefault(item => item.Id == envelope.Value<string>("documentId"));
                    // Importing needs AcessoCentralContabil to report Reprocessar as true. An
                    // unknown id gets the same 403 as a denied one.
                    var acesso = AcessoCentralContabil(registro, usuario);
                    if (registro == null || acesso?.Reprocessar != true)
                        return StatusCode(403, "Sem permissão para importar um dos documentos do lote.");
                    // Only the file-name part of the stored physical name is used, so the file is
                    // always looked up directly in the upload folder.
                    var caminhoArquivo = System.IO.Path.Combine(mpath(""), "upload", System.IO.Path.GetFileName(registro.NomeArquivoFisico ?? ""));
                    if (!System.IO.File.Exists(caminhoArquivo))
                        return NotFound("O arquivo físico de um dos documentos não foi encontrado.");
                    // The envelope's documentSha256 must equal the hash of the file as it is now,
                    // compared case-insensitively. A result produced for different file contents
                    // is rejected.
                    if (!string.Equals(envelope.Value<string>("documentSha256"), HashArquivoCentralContabil(caminhoArquivo), StringComparison.OrdinalIgnoreCase))
                        return BadRequest("Um dos resultados não corresponde ao conteúdo atual do documento.");
                    destinos.Add((registro, (Newtonsoft.Json.Linq.JObject)envelope["analysis"]));
                }
                // One timestamp is shared by every record and analysis written in this batch.
                var agora = DateTime.Now;
                foreach (var destino in destinos)
                {
                    var analysis = destino.analysis;
                    // documentType defaults to "OUTRO". The company name is trimmed, cut to 180
                    // characters, and trimmed again in case the cut leaves a trailing space.
                    var tipo = (analysis.Value<string>("documentType") ?? "OUTRO").Trim();
                    var empresa = (analysis.Value<string>("companyName") ?? "").Trim();
                    if (empresa.Length > 180) empresa = empresa.Substring(0, 180).Trim();
                    var resultado = analysis.ToString(Newtonsoft.Json.Formatting.None);
                    // Earlier "indicadores" and "executiva" analyses are replaced, while analyses
                    // of other modes stay. Both new entries hold the same full analysis JSON and
                    // differ only in Nome and Modo; their ids are 32-digit GUIDs without hyphens.
                    destino.registro.Analises ??= new System.Collections.Generic.List<PdfAnalysisRecord>();
                    destino.registro.Analises.RemoveAll(item => string.Equals(item.Modo, "indicadores", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Modo, "executiva", StringComparison.OrdinalIgnoreCase));
                    destino.registro.Analises.Add(new PdfAnalysisRecord { Id = Guid.NewGuid().ToString("N"), Nome = "Indicadores", Modo = "indicadores", TipoDocumento = tipo, DataHora = agora, Resultado = resultado });
                    destino.registro.Analises.Add(new PdfAnalysisRecord { Id = Guid.NewGuid().ToString("N"), Nome = "Resumo executivo", Modo = "executiva", TipoDocumento = tipo, DataHora = agora, Resultado = resultado });
                    // The presentation part is also stored on the record by itself, with its own
                    // timestamp.
                    destino.registro.ResultadoApresentacao = ((Newtonsoft.Json.Linq.JObject)analysis["presentation"]).ToString(Newtonsoft.Json.Formatting.None);
                    destino.registro.DataHoraApresentacao = agora;
                    destino.registro.TipoDocumento = tipo;
                    // The company name is only filled when the record has none; an existing name
                    // is never overwritten by the import.
                    if (string.IsNullOrWhiteSpace(destino.registro.EmpresaDocumento) && !string.IsNullOrWhiteSpace(empresa))
                        destino.registro.EmpresaDocumento = empresa;
                    // Each imported record is passed to MarcarCentralContabilComoRascunho before
                    // the single save.
                    MarcarCentralContabilComoRascunho(destino.registro);
                }
                // One save writes the whole batch while the lock is still held.
                SalvarRegistros(registros);
            }
            return Ok(new
            {
                success = true,
                total = envelopes.Count,
                identificadores = identificadores
            });
        }

        /// <summary>
        /// Validates the request and document, registers a job, and starts the analysis on a
        /// background task. It returns the job id without waiting, and progress and result are then
        /// kept in AnalysisJobStoreService under that id.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Analyze([FromBody] AnalyzeDocRequest request)
        {


            if (string.IsNullOrWhiteSpace(request?.FileGuid))
                return BadRequest("FileGuid inválido.");

            // ObterPorGuid returns null for an unknown id. For a record whose file is missing it
            // returns empty content, which the Base64Content check below turns into a 400.
            var doc = PdfUploadStoreService.ObterPorGuid(request.FileGuid);

            if (doc == null)
                return NotFound("Documento não encontrado na base. Abra o arquivo novamente.");

            // The company name comes from the upload record only when none is set and the file
            // name starts with "Central Contabil".
            var nomeArquivoOriginal = PdfUploadStoreService.ObterNomeOriginalPorGuid(request.FileGuid);
            if (string.IsNullOrWhiteSpace((companyname ?? "").Trim()) && Path.GetFileNameWithoutExtension(nomeArquivoOriginal ?? "").StartsWith("Central Contabil", StringComparison.OrdinalIgnoreCase))
            {
                var empresaCarregada = PdfUploadStoreService.ObterEmpresaDocumentoPorGuid(request.FileGuid);
                if (!string.IsNullOrWhiteSpace((empresaCarregada ?? "").Trim()))
                    companyname = empresaCarregada.Trim();
            }

            if (string.IsNullOrWhiteSpace(doc.Base64Content))
                return BadRequest("Documento sem conteúdo binário na base.");

            if (string.IsNullOrWhiteSpace(doc.MimeType))
                return BadRequest("Documento sem MIME type informado.");

            if (string.IsNullOrWhiteSpace(request.Prompt))
                return BadRequest("Prompt vazio.");

            // This read fills the _apiGemini cache on the request thread, before the background
            // task needs the key.
            if (string.IsNullOrWhiteSpace(api_gemini))
                return StatusCode(500, "Chave da API Gemini não configurada.");

            // The job is registered in the "Na fila" step before any work starts. Its document
            // type comes from the file name, or from the name plus the prompt when the name gives
            // no type.
            var analysisId = AnalysisJobStoreService.Criar(new AnalysisJobInput
            {
                Endpoint = request.Endpoint,
                Modo = NormalizarModoAnalise(request.Modo),
                TipoDocumento = DescobrirTipoDocumento(nomeArquivoOriginal, request.Modo, request.Prompt),
                Usuario = Session("login"),
                VolidGen = request.GeminiVersionId,
                PromptDoUsuario = request.Prompt,
                CorrECAux = correcaoauxilioCNPJ,
                MaxDocLen = MaxDocLen
            });

            // Fire-and-forget: the task uses this controller's fields (companyname,
            // _configuracaoAnaliseExterna, the cached key) after the response has been sent.
            _ = Task.Run(async () =>
            {
                var sucesso = false;
                var erro = "";

                try
                {

                    // The steps report 5, 9, 12, 18, 88, 96 and 100 percent in that order; the
                    // store never lowers a percentage.
                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Preparando análise",
                        5
                    );

                    AnalysisJobStoreService.AtualizarProgresso(analysisId, "Configurando extração e dados úteis do documento", 9);
                    // This must run before orq_lembralink, which prefixes
                    // _configuracaoAnaliseExterna to the prompt. Without it the model would get no
                    // answer contract.
                    await MontarConfiguracaoExterna(DescobrirTipoDocumento(includeDownloadReadFinancialHeaderPriorityInstruction(nomeArquivoOriginal, request.Modo, request.Prompt)), nomeArquivoOriginal, request.Modo, request.Prompt);

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Enviando documento e instruções para a IA",
                        12
                    );

                    // The call is started without awaiting, so the loop below can run while the
                    // request is in flight.
                    var analiseTask = orq_lembralink(
                        request.Endpoint,
                        doc.Base64Content,
                        doc.MimeType ?? "application/pdf",
                        request.Prompt,
                        request.GeminiVersionId
                    );

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Montando prompt e enviando documento para análise",
                        18,
                        prnextgeningparam()
                    );

                    // Blocks this background thread in 1.5-second waits, each time writing the
                    // job's own current values back, so the stored progress stays unchanged. If
                    // the call fails, Wait throws an AggregateException, and its message becomes
                    // the job error.
                    while (analiseTask.Wait(1500) == false)
                    {

                        var progressoAtual =
                            AnalysisJobStoreService.ObterProgressoAtual(analysisId);

                        AnalysisJobStoreService.AtualizarProgresso(
                            analysisId,
                            progressoAtual.EtapaAtual,
                            progressoAtual.PercentualAtual,
                            progressoAtual.EtapaDetalheAtual,
                            progressoAtual.IaPensamentoAtual
                        );
                    }



                    // The task has already finished here; awaiting it only takes its result.
                    var resultadoIA = await analiseTask;



                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Processando resposta da IA",
                        88
                    );

                    // An empty answer becomes "[]". The steps below that need a JSON object return
                    // non-object text unchanged.
                    if (string.IsNullOrWhiteSpace(resultadoIA))
                        resultadoIA = "[]";
                    // The order matters. The object is extracted first, and signs are fixed and
                    // periods sorted by year before trends are filled, so a missing trend compares
                    // the oldest and newest correctly signed values.
                    resultadoIA = NormalizarACLIFiscalCompletoSomenteVisual(resultadoIA);
                    resultadoIA = EnriquecerResultadoCentralContabilIndicadoresCalculados(nomeArquivoOriginal, resultadoIA);
                    resultadoIA = NormalizarResultadoFORPalValoresSinaledos(nomeArquivoOriginal, resultadoIA);
                    resultadoIA = NormalizarSstatusTemporalConformeAnos(resultadoIA);
                    resultadoIA = LimparJsonDaIA(resultadoIA);
                    resultadoIA = sanitizarResultadoASlibroDiarioCalculosPDF(resultadoIA, nomalizarResultadoPorComparacao: true);
                    // The result is stored before the job is marked successful, so a finished
                    // successful job always has its output.
                    SalvarSaidaAnalise(analysisId, resultadoIA);

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Aplicando verificação e correções finais",
                        96,
                        "Revisando coerência dos campos extraídos e do JSON final."
                    );

                    // Success is set only after every step above, including the save, has finished
                    // without throwing.
                    sucesso = true;

                }
                catch (Exception ex)
                {
                    // Only the exception message is kept as the job's error text.
                    erro = ex.Message;
                }
                finally
                {

                    // The finally block always brings the job to 100 percent and marks it
                    // concluded, whether the analysis succeeded or failed.
                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Concluindo análise",
                        100
                    );

                    AnalysisJobStoreService.Concluir(analysisId, sucesso, erro);

                }

            });

            // This answer is sent while the analysis is still running.
            return Ok(new
            {
                success = true,
                analysisId = analysisId,
                mensagem = "Análise iniciada."
            });
        }


        /// <summary>
        /// Deletes one upload record. The owner (login compared case-insensitively) or a user
        /// accepted by OperadorCentralContabil may delete it.
        /// </summary>
        [HttpPost]
        public IActionResult ExcluirUpload([FromBody] AnalyzeDocRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.DocId))
                return BadRequest("DocId inválido.");

            string caminhoExclusao = "";
            lock (PdfAnalysisStoreLock)
            {
                var usuario = Session("login");
                var registros = LerRegistros();
                var registro = registros.FirstOrDefault(r => r.Id == request.DocId
                    && (string.Equals(r.Usuario, usuario, StringComparison.OrdinalIgnoreCase) || OperadorCentralContabil(usuario)));
                if (registro == null)
                    return NotFound("Documento não encontrado.");

                // The physical file name is captured before the record is removed, for the
                // shared-file check below.
                var arquivoFisico = System.IO.Path.GetFileName(registro.NomeArquivoFisico ?? "");
                registros.Remove(registro);
                SalvarRegistros(registros);

                // The file is deleted only when no remaining record refers to the same file name
                // (case-insensitive), so a file shared by several records stays.
                if (!string.IsNullOrWhiteSpace(arquivoFisico)
                    && !registros.Any(r => string.Equals(System.IO.Path.GetFileName(r.NomeArquivoFisico ?? ""), arquivoFisico, StringComparison.OrdinalIgnoreCase)))
                    caminhoExclusao = System.IO.Path.Combine(mpath(""), "upload", arquivoFisico);
            }

            // The file is deleted outside the lock. The record removal is already saved, so a
            // failed file delete is only logged and the action still succeeds.
            try
            {
                if (!string.IsNullOrWhiteSpace(caminhoExclusao) && System.IO.File.Exists(caminhoExclusao))
                    System.IO.File.Delete(caminhoExclusao);
            }
            catch (Exception ex)
            {
                grava_log("Indicadores Empresariais - exclusão do arquivo", ex.ToString(), request.DocId, 1);
            }

            return Ok(new { success = true });
        }
        /// <summary>
        /// Creates a new dashboard from the session's current one. It copies the XML, copies the
        /// formatting folder and renames its sections, clones the formatacao.ini sections, and
        /// copies the caller's panel state. Any exception is logged and returned as success false
        /// with status 200.
        /// </summary>
        [HttpPost]
        public IActionResult DuplicarDashboard()
        {
            try
            {
                string pasta = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/";

                // The existing dashboard names, taken from the XML files without their extension,
                // are the input for the next id.
                var arquivos = new DirectoryInfo(pasta)
                    .GetFiles("*.xml", SearchOption.TopDirectoryOnly)
                    .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                    .ToList();

                var raizesOrdenadas = arquivos
                    .OrderBy(ExtrairIdRaiz)
                    .ToList();

                // The new id is one above the largest ExtrairIdRaiz result. For example, results 3
                // and 7 give "dashboard8", and an empty folder gives "dashboard1".
                int proximoIdRaiz = arquivos.Any()
                    ? arquivos.Max(ExtrairIdRaiz) + 1
                    : 1;

                string novoDashboard = "dashboard" + proximoIdRaiz;
                string novoXml = novoDashboard + ".xml";

                string dashboardOrigem = Session("dashboardid");

                string origemXml = pasta + dashboardOrigem + ".xml";
                string destinoXml = pasta + novoXml;

                // The XML is copied only when the source exists. File.Copy does not overwrite, so
                // an existing target file throws and ends in the catch.
                if (System.IO.File.Exists(origemXml))
                {
                    System.IO.File.Copy(origemXml, destinoXml);
                }


                string moduloBase = mpath("") + "/intranet/" + Session("modulo");
                string pastaFormatacaoOriginal = moduloBase + "/formatacoes/" + dashboardOrigem;
                string pastaDestino = moduloBase + "/formatacoes/" + novoDashboard;

                // The formatting folder is copied first, and then the section headers inside the
                // copies are renamed to the new id.
                if (System.IO.Directory.Exists(pastaFormatacaoOriginal))
                {
                    CopyDirectory(pastaFormatacaoOriginal, pastaDestino, 0);
                    RenomearSecoesFormatacoes(pastaDestino, dashboardOrigem, novoDashboard);
                }

                grava_log(moduloBase, pasta, "", 1);

                // Clona as seções do dashboard original (formatações, painel lateral, fonte de dados)
                // no formatacao.ini com o novo id, para ao salvar no novo não sobrescrever o antigo.
                ClonarSecoesFormatacaoIni(moduloBase + "/formatacao.ini", dashboardOrigem, novoDashboard);

                // Estado de visibilidade do painel lateral de parâmetros/filtros.
                string estadoPainel = Microsoft.VisualBasic.Strings.Trim(rread(moduloBase + "/stateDashboard.ini",
                                                                               "stateDashboard_" + Session("login") + "_" + dashboardOrigem, ""));
                // Panel state is stored per login and per dashboard id, and it is copied only when
                // the caller has a non-empty state for the source.
                if (!string.IsNullOrEmpty(estadoPainel))
                {
                    wwrite(moduloBase + "/stateDashboard.ini",
                           Session("modulo"),
                           string.Format("stateDashboard_{0}_{1}", Session("login"), novoDashboard),
                           estadoPainel,
                           moduloBase);
                }


                return Ok(new
                {
                    success = true,
                    text = "Duplicado com sucesso!",
                    dash = novoDashboard
                });
            }
            catch (Exception Err)
            {
                grava_log("Erro ao duplicar! ", Err.Message, "", 1);

                return Ok(new
                {
                    success = false,
                    text = "Erro ao duplicar! " + Err.Message
                });
            }
        }


        // Retorna o nome da seção de um arquivo .ini, ou null se a linha não for um cabeçalho [nome].
        private static string NomeSecaoIni(string linha)
        {
            // Returns the section name of a header line. For example, "  [abc] " gives "abc",
            // while "[]" (too short) or a line not wrapped in brackets gives null.
            string l = (linha ?? "").Trim();
            if (l.Length < 3 || l[0] != '[' || l[l.Length - 1] != ']')
                return null;
            return l.Substring(1, l.Length - 2);
        }

        // Troca o identificador do dashboard dentro do nome de uma seção do .ini.
        // Seções que representam um dashboard são o identificador puro ("<id>") ou prefixadas
        // ("<id>_x"); as prefixadas pelo nome do módulo ficam no formato "<modulo>_<id>...".
        // Retorna null quando a seção não é uma seção do dashboard.
        private static string TrocarIdDashboardNaSecao(string secao, string dashboardOrigem, string dashboardNovo, string modulo)
        {
            // With source "dashboard3", new "dashboard8" and module "vendas": "dashboard3" gives
            // "dashboard8", "dashboard3_painel" gives "dashboard8_painel", and
            // "vendas_dashboard3_x" gives "vendas_dashboard8_x". "dashboard30" gives null because
            // no underscore follows the id. The recursive call passes a null module, so only one
            // module prefix is removed.
            if (string.IsNullOrEmpty(secao) || string.IsNullOrEmpty(dashboardOrigem))
                return null;

            if (secao.Equals(dashboardOrigem, StringComparison.OrdinalIgnoreCase))
                return dashboardNovo;

            if (secao.StartsWith(dashboardOrigem + "_", StringComparison.OrdinalIgnoreCase))
                return dashboardNovo + secao.Substring(dashboardOrigem.Length);

            if (!string.IsNullOrEmpty(modulo) && secao.StartsWith(modulo + "_", StringComparison.OrdinalIgnoreCase))
            {
                string prefixo = secao.Substring(0, modulo.Length + 1);
                string resto = TrocarIdDashboardNaSecao(secao.Substring(modulo.Length + 1), dashboardOrigem, dashboardNovo, null);
                if (resto != null)
                    return prefixo + resto;
            }

            return null;
        }

        // Recria as seções (customizações da visualização) dentro dos arquivos de formatação copiados,
        // para que o novo dashboard não compartilhe as mesmas seções do original.
        private void RenomearSecoesFormatacoes(string pastaDestino, string dashboardOrigem, string dashboardNovo)
        {
            // Walks every .ini file in the copied folder and its subfolders. Files named
            // tempsettings* are deleted instead of renamed. A file is rewritten only when a header
            // changed, and an error on one file is logged without stopping the others.
            if (!System.IO.Directory.Exists(pastaDestino))
                return;

            string modulo = Session("modulo");

            string[] arquivos = System.IO.Directory.GetFiles(pastaDestino, "*.ini", SearchOption.AllDirectories);
            foreach (string arquivo in arquivos)
            {
                try
                {
                    if (System.IO.Path.GetFileName(arquivo).StartsWith("tempsettings", StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.File.Delete(arquivo);
                        continue;
                    }

                    string[] linhas = System.IO.File.ReadAllLines(arquivo, System.Text.Encoding.UTF8);
                    bool alterou = false;

                    for (int i = 0; i < linhas.Length; i++)
                    {
                        string secao = NomeSecaoIni(linhas[i]);
                        if (secao == null)
                            continue;

                        string novaSecao = TrocarIdDashboardNaSecao(secao, dashboardOrigem, dashboardNovo, modulo);
                        if (novaSecao != null)
                        {
                            linhas[i] = "[" + novaSecao + "]";
                            alterou = true;
                        }
                    }

                    if (alterou)
                        System.IO.File.WriteAllLines(arquivo, linhas, System.Text.Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    grava_log("Erro ao renomear seções de " + arquivo, ex.Message, "", 1);
                }
            }
        }

        // Clona as seções do dashboard original (formatacao.ini, painel lateral, fonte de dados)
        // com o id do novo dashboard, mantendo as seções originais para não sobrescrever o outro.
        private void ClonarSecoesFormatacaoIni(string arquivoFormatacao, string dashboardOrigem, string dashboardNovo)
        {
            // Each header sets two flags. One says whether the section belongs to the source id
            // and is cloned under the new header; the other says whether it already belongs to the
            // new id and is dropped. Lines before any header are kept. For example, "[dashboard3]
            // a=1 [dashboard8] b=2" becomes "[dashboard3] a=1" followed by the appended
            // "[dashboard8] a=1".
            if (!System.IO.File.Exists(arquivoFormatacao))
                return;

            string modulo = Session("modulo");

            string[] linhas = System.IO.File.ReadAllLines(arquivoFormatacao, System.Text.Encoding.UTF8);
            System.Collections.Generic.List<string> linhasOrigem = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> linhasNovas = new System.Collections.Generic.List<string>();
            bool emSecaoOrigem = false;
            bool secaoNovaJaExiste = false;

            foreach (string linha in linhas)
            {
                string secao = NomeSecaoIni(linha);
                if (secao != null)
                {
                    string novaSecao = TrocarIdDashboardNaSecao(secao, dashboardOrigem, dashboardNovo, modulo);
                    emSecaoOrigem = (novaSecao != null);
                    // Calling the rename with the new id as source tests whether the section
                    // already uses the new id.
                    secaoNovaJaExiste = (TrocarIdDashboardNaSecao(secao, dashboardNovo, dashboardNovo, modulo) != null);

                    if (emSecaoOrigem)
                        linhasNovas.Add("[" + novaSecao + "]");
                }
                else if (emSecaoOrigem)
                {
                    linhasNovas.Add(linha);
                }

                // Seções já existentes com o id novo são descartadas e substituídas pelas clonadas.
                if (!secaoNovaJaExiste)
                    linhasOrigem.Add(linha);
            }

            // When the source has no sections, the file is left untouched, including any sections
            // that already use the new id.
            if (linhasNovas.Count == 0)
                return;

            linhasOrigem.AddRange(linhasNovas);
            System.IO.File.WriteAllLines(arquivoFormatacao, linhasOrigem, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Toggles rotation for one dashboard. The key joins company, module and dashboard id in
        /// modulos.ini. If a value exists it is overwritten with an empty one, which takes the
        /// dashboard out of rotation; otherwise the selected data source is written. Two calls in a
        /// row therefore add and then remove it.
        /// </summary>
        [HttpPost]
        public IActionResult setarodizior([FromBody] Prop dados)
        {
            try
            {
                string chave = Session("lempresa") + "_" + Session("modulo") + "_" + dados.dashboardId + "_rodiziodados";
                string existente = Microsoft.VisualBasic.Strings.Trim(read(this.mpathr() + "/" + Session("lempresa") + "/modulos.ini", chave, "", null, 0, null));
                if (!string.IsNullOrEmpty(existente))
                {
                    dados.dataSourceIdSelected = "";
                }
                write(this.mpathr() + "/" + Session("lempresa") + "/modulos.ini", chave, dados.dataSourceIdSelected.ToString(), this.mpathr() + "/" + Session("lempresa"), "", "");
                if (!string.IsNullOrEmpty(dados.dataSourceIdSelected))
                {
                    return this.Ok(new
                    {
                        t = true,
                        txt = "Fonte de dados setada para rodizio! Certifique de habilitar o tempo de atualização. Apenas clique no botão atualizar dados para iniciar!"
                    });

                }
                else
                {
                    return this.Ok(new
                    {
                        t = true,
                        txt = "Fonte de dados retirada de rodizio!"
                    });
                }
            }
            catch (Exception ex)
            {
                return this.Ok(new
                {
                    t = false,
                    txt = "Erro ao setar fonte de dados: " + ex.Message
                });
            }
        }


        void setacookie(string key, string value)
        {

            if (HttpContext.Request.Cookies.ContainsKey("key"))
            {
                Response.Cookies.Delete(key);
            }


            // The cookie is HttpOnly and expires one day after the current UTC time.
            var options = new CookieOptions
            {
                HttpOnly = true,
                Expires = DateTime.UtcNow.AddDays(1)
            };
            Response.Cookies.Append(key, value, options);
        }

        /// <summary>
        /// Records a DashboardWeb statistic for the session's module and login. The label is the
        /// Text attribute of /Dashboard/Title in the dashboard XML, or the module name when the
        /// file is missing, cannot be loaded, or has a blank title.
        /// </summary>
        public void insere_estat(string dashboard)
        {
            var xmlDocument = new System.Xml.XmlDocument();
            string parentDirectory = Path.GetFullPath(mpath("") + "/intranet/" + Session("modulo") + "/dashboardWeb");

            if (System.IO.File.Exists(parentDirectory + "/" + dashboard + ".xml"))
            {
                string nomeDashboard = "";
                try
                {
                    xmlDocument.Load(parentDirectory + "/" + dashboard + ".xml");

                    var titleNode = xmlDocument.SelectSingleNode("/Dashboard/Title");
                    nomeDashboard = titleNode?.Attributes?["Text"]?.Value;

                    if (string.IsNullOrWhiteSpace(nomeDashboard))
                        nomeDashboard = Session("modulo");
                }
                catch
                {
                    nomeDashboard = Session("modulo");
                }

                estat("DashboardWeb", Session("modulo"), Session("login"), nomeDashboard);
            }
            else
            {
                estat("DashboardWeb", Session("modulo"), Session("login"), Session("modulo"));
            }
        }

    
        #region Analysis of an uploaded document (Analyze): job store, upload store and result rules

        // Company named by the document being analysed; filled from the upload record when the
        // file is a Central Contábil export and the request carries none.
        private string companyname = "";
        // Auxiliary correction of company ids (CNPJ) in the analysis: always on here.
        private const bool correcaoauxilioCNPJ = true;
        // Largest document content (base64 characters) sent to the model.
        private const int MaxDocLen = 40 * 1024 * 1024;
        /// <summary>
        /// Cache behind api_gemini; null until the first read.
        /// </summary>
        private string _apiGemini;
        /// <summary>
        /// Set by MontarConfiguracaoExterna and read by orq_lembralink. Both run on this same
        /// controller instance inside the background task.
        /// </summary>
        private string _configuracaoAnaliseExterna = "";
        // Gemini key of the session's company and login, read once per request so that the
        // background analysis keeps it after the request ends.
        private string api_gemini => _apiGemini ??= (fgeminikey(Session("lempresa"), Session("login")) ?? "").Trim();

        /// <summary>
        /// Snapshot of the request and settings stored with a job when it is created.
        /// </summary>
        public sealed class AnalysisJobInput
        {
            public string Endpoint { get; set; }
            public string Modo { get; set; }
            public string TipoDocumento { get; set; }
            public string Usuario { get; set; }
            public string VolidGen { get; set; }
            public string PromptDoUsuario { get; set; }
            public bool CorrECAux { get; set; }
            public int MaxDocLen { get; set; }
        }

        /// <summary>
        /// Live state of one job. Writers in the store change it under a lock on the instance
        /// itself.
        /// </summary>
        public sealed class AnalysisJobProgress
        {
            public string EtapaAtual { get; set; } = "";
            public int PercentualAtual { get; set; }
            public string EtapaDetalheAtual { get; set; } = "";
            public string IaPensamentoAtual { get; set; } = "";
            public bool Concluido { get; set; }
            public bool Sucesso { get; set; }
            public string Erro { get; set; } = "";
            public string Resultado { get; set; } = "";
            public AnalysisJobInput Entrada { get; set; }
        }

        /// <summary>
        /// The running and finished document analyses of this process, by id: progress (step,
        /// percentage, detail, model thoughts), end state and result.
        /// </summary>
        private static class AnalysisJobStoreService
        {
            /// <summary>
            /// Static, so jobs are shared by all requests of the process and are lost when it
            /// restarts.
            /// </summary>
            private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, AnalysisJobProgress> Jobs = new();

            public static string Criar(AnalysisJobInput entrada)
            {
                var id = Guid.NewGuid().ToString("N");
                // Ids are new 32-digit GUIDs without hyphens.
                Jobs[id] = new AnalysisJobProgress { Entrada = entrada, EtapaAtual = "Na fila" };
                return id;
            }

            /// <summary>
            /// An unknown or null id is ignored. A null step keeps the current one. For example,
            /// with the job at 88, a call with 18 keeps 88 and a call with 150 stores 100.
            /// </summary>
            public static void AtualizarProgresso(string id, string etapa, int percentual, string detalhe = null, string pensamento = null)
            {
                if (!Jobs.TryGetValue(id ?? "", out var job)) return;
                lock (job)
                {
                    job.EtapaAtual = etapa ?? job.EtapaAtual;
                    // Progress never goes back.
                    job.PercentualAtual = Math.Max(job.PercentualAtual, Math.Clamp(percentual, 0, 100));
                    if (detalhe != null) job.EtapaDetalheAtual = detalhe;
                    if (pensamento != null) job.IaPensamentoAtual = pensamento;
                }
            }

            public static AnalysisJobProgress ObterProgressoAtual(string id)
            {
                // An unknown id gives a new empty progress that is not stored, with percentage 0.
                // Otherwise the live object is returned, not a copy.
                return Jobs.TryGetValue(id ?? "", out var job) ? job : new AnalysisJobProgress();
            }

            public static void SalvarResultado(string id, string resultado)
            {
                // A null result is stored as "".
                if (Jobs.TryGetValue(id ?? "", out var job)) lock (job) job.Resultado = resultado ?? "";
            }

            /// <summary>
            /// A null error is stored as "". Concluido becomes true whether the job succeeded or
            /// not.
            /// </summary>
            public static void Concluir(string id, bool sucesso, string erro)
            {
                if (!Jobs.TryGetValue(id ?? "", out var job)) return;
                lock (job)
                {
                    job.Concluido = true;
                    job.Sucesso = sucesso;
                    job.Erro = erro ?? "";
                }
            }
        }

        public sealed class PdfUploadConteudo
        {
            public string Base64Content { get; set; }
            public string MimeType { get; set; }
        }

        /// <summary>
        /// Reads the uploaded documents (the upload records and their files in the upload folder)
        /// by the record id the upload gave them.
        /// </summary>
        private sealed class PdfUploadStore
        {
            /// <summary>
            /// Gives the store access to the controller's LerRegistros and mpath.
            /// </summary>
            private readonly DefaultWebController controller;
            public PdfUploadStore(DefaultWebController controller) { this.controller = controller; }

            /// <summary>
            /// Unlike the import's exact match, the id here is trimmed and compared
            /// case-insensitively, and null entries in the record list are skipped.
            /// </summary>
            private PdfUploadRecord Registro(string guid)
            {
                lock (PdfAnalysisStoreLock)
                    return controller.LerRegistros().FirstOrDefault(r => r != null && string.Equals(r.Id, (guid ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Returns null when no record matches. When the record has no physical name or the
            /// file is missing, it returns empty content and an empty MIME type.
            /// </summary>
            public PdfUploadConteudo ObterPorGuid(string guid)
            {
                var registro = Registro(guid);
                if (registro == null) return null;
                var caminho = Path.Combine(controller.mpath(""), "upload", Path.GetFileName(registro.NomeArquivoFisico ?? ""));
                if (string.IsNullOrWhiteSpace(registro.NomeArquivoFisico) || !System.IO.File.Exists(caminho))
                    return new PdfUploadConteudo { Base64Content = "", MimeType = "" };
                // The MIME type comes from the extension alone. An extension not listed gives "",
                // which Analyze rejects.
                var mime = Path.GetExtension(caminho).ToLowerInvariant() switch
                {
                    ".pdf" => "application/pdf",
                    ".csv" => "text/csv",
                    ".txt" => "text/plain",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".xls" => "application/vnd.ms-excel",
                    _ => ""
                };
                // The whole file is read and base64-encoded, which grows it by 4/3. A 30 MiB file
                // gives exactly 40 MiB of base64 text, the MaxDocLen limit.
                return new PdfUploadConteudo { Base64Content = Convert.ToBase64String(System.IO.File.ReadAllBytes(caminho)), MimeType = mime };
            }

            /// <summary>
            /// An unknown id gives "" rather than null.
            /// </summary>
            public string ObterNomeOriginalPorGuid(string guid) => Registro(guid)?.NomeArquivo ?? "";

            public string ObterEmpresaDocumentoPorGuid(string guid) => Registro(guid)?.EmpresaDocumento ?? "";
        }

        /// <summary>
        /// Each access builds a new wrapper; it holds only the controller reference.
        /// </summary>
        private PdfUploadStore PdfUploadStoreService => new PdfUploadStore(this);

        /// <summary>"executiva" stays; any other mode is an indicators analysis.</summary>
        private static string NormalizarModoAnalise(string modo)
        {
            // For example, " Executiva " gives "executiva", while null or "completa" gives
            // "indicadores".
            return string.Equals((modo ?? "").Trim(), "executiva", StringComparison.OrdinalIgnoreCase) ? "executiva" : "indicadores";
        }

        /// <summary>
        /// The document type the analysis expects (BALANÇO, DRE, BALANCETE or OUTRO), found in the
        /// given text: balancete before balanço, since "balancete" is the more specific word.
        /// </summary>
        private static string DescobrirTipoDocumento(string texto)
        {
            // Accents are removed before uppercasing, so "Balanço" matches "BALANCO". Here "DRE"
            // is matched anywhere in the text, unlike the word-bounded test used for file names
            // alone.
            var t = RemoverAcentosAnalise(texto ?? "").ToUpperInvariant();
            if (t.Contains("BALANCETE")) return "BALANCETE";
            if (t.Contains("BALANCO") || t.Contains("BALANCO PATRIMONIAL")) return "BALANÇO";
            if (t.Contains("DRE") || t.Contains("DEMONSTRACAO DO RESULTADO") || t.Contains("DEMONSTRACAO DE RESULTADO")) return "DRE";
            return "OUTRO";
        }

        private static string DescobrirTipoDocumento(string nomeArquivo, string modo, string prompt)
        {
            return DescobrirTipoDocumento(includeDownloadReadFinancialHeaderPriorityInstruction(nomeArquivo, modo, prompt));
        }

        /// <summary>
        /// The text the document type is read from: the file name first (it decides), then the
        /// user's prompt.
        /// </summary>
        private static string includeDownloadReadFinancialHeaderPriorityInstruction(string nomeArquivo, string modo, string prompt)
        {
            // For "Balancete 2023.pdf" the name decides, and the text is "BALANCETE". For
            // "relatorio.pdf" with prompt "analise a DRE", the text is "relatorio\nanalise a DRE",
            // which gives DRE.
            var peloNome = DescobrirTipoDocumentoSomenteNome(nomeArquivo);
            return peloNome != "OUTRO" ? peloNome : (Path.GetFileNameWithoutExtension(nomeArquivo ?? "") + "\n" + (prompt ?? ""));
        }

        private static string DescobrirTipoDocumentoSomenteNome(string nomeArquivo)
        {
            // \b makes "DRE" a whole word: "DRE 2023" and "DRE-2023" match, while "DRE_2023" does
            // not, because "_" is a word character.
            var t = RemoverAcentosAnalise(Path.GetFileNameWithoutExtension(nomeArquivo ?? "")).ToUpperInvariant();
            if (t.Contains("BALANCETE")) return "BALANCETE";
            if (t.Contains("BALANCO")) return "BALANÇO";
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"\bDRE\b")) return "DRE";
            return "OUTRO";
        }

        private static string RemoverAcentosAnalise(string texto)
        {
            // FormD splits accented letters into a base letter plus combining marks, and the marks
            // are dropped, so "ç" becomes "c" and "ã" becomes "a".
            var normalizado = (texto ?? "").Normalize(System.Text.NormalizationForm.FormD);
            return new string(normalizado.Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        }

        /// <summary>
        /// Sets the instructions sent with the document: the document type, the mode and the
        /// answer contract (one JSON object, indicators with their values per period).
        /// </summary>
        private Task MontarConfiguracaoExterna(string tipoDocumento, string nomeArquivo, string modo, string prompt)
        {
            // The text is kept in the instance field rather than returned, for orq_lembralink to
            // prepend to the user's prompt.
            _configuracaoAnaliseExterna =
                "Documento: " + Path.GetFileName(nomeArquivo ?? "") + " (tipo " + tipoDocumento + ").\n" +
                "Modo da análise: " + NormalizarModoAnalise(modo) + ".\n" +
                "Responda somente com um objeto JSON com as chaves documentType, companyName, title, periods, executiveSummary, healthAssessment, indicators, alerts e recommendations; " +
                "cada indicador com name, category, unit, values (period, value, formatted), trend, insight, status e rating. Não invente valores ausentes do documento.";
            return Task.CompletedTask;
        }

        /// <summary>The model and settings the analysis is sent with, for the progress detail.</summary>
        private string prnextgeningparam()
        {
            // ModeloGeminiAnalise(null) always gives the fallback model name, and MaxDocLen / 1
            // MiB gives 40.
            return "Modelo: " + ModeloGeminiAnalise(null) + "; documento até " + (MaxDocLen / (1024 * 1024)) + " MB; correção auxiliar de CNPJ: " + (correcaoauxilioCNPJ ? "sim" : "não") + ".";
        }

        private static string ModeloGeminiAnalise(string versao)
        {
            var v = (versao ?? "").Trim();
            // Only letters, digits, dots and hyphens are accepted. For example, "gemini-1.5-pro"
            // is kept, while a blank value or one containing "/" falls back to the default model.
            return System.Text.RegularExpressions.Regex.IsMatch(v, @"^[A-Za-z0-9.\-]+$") ? v : "gemini-2.0-flash";
        }

        /// <summary>
        /// Sends the document (inline, base64) and the instructions to Gemini's generateContent
        /// and returns the model's text. The endpoint of the request is used when given; else
        /// Gemini's own address for the chosen model version.
        /// </summary>
        private async Task<string> orq_lembralink(string endpoint, string base64, string mimeType, string prompt, string versao)
        {
            // The limit is checked on base64 characters, not on file bytes.
            if ((base64 ?? "").Length > MaxDocLen) throw new InvalidOperationException("Documento grande demais para a análise.");
            var url = string.IsNullOrWhiteSpace(endpoint)
                ? "https://generativelanguage.googleapis.com/v1beta/models/" + ModeloGeminiAnalise(versao) + ":generateContent"
                : endpoint.Trim();
            // The single user turn holds two parts: the instructions followed by the prompt, and
            // the document inline as base64 with its MIME type.
            var corpo = new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new object[]
                        {
                            new { text = _configuracaoAnaliseExterna + "\n\n" + (prompt ?? "") },
                            new { inline_data = new { mime_type = mimeType, data = base64 } }
                        }
                    }
                }
            };
            // A new client is created for each call with a ten-minute timeout. A timeout throws,
            // and the background task records that as the job error.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var mensagem = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
            // The key is sent in the x-goog-api-key header, not in the URL.
            mensagem.Headers.Add("x-goog-api-key", api_gemini);
            mensagem.Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(corpo), System.Text.Encoding.UTF8, "application/json");
            using var resposta = await client.SendAsync(mensagem);
            var texto = await resposta.Content.ReadAsStringAsync();
            // On a non-success status, the response body becomes the exception message and so the
            // job's error text.
            if (!resposta.IsSuccessStatusCode) throw new Exception("Erro Gemini: " + texto);
            var json = Newtonsoft.Json.Linq.JObject.Parse(texto);
            // The text of every part of the first candidate is joined. With no candidates the
            // result is "", which Analyze turns into "[]". A body that is not JSON makes Parse
            // throw.
            return string.Concat((json["candidates"]?[0]?["content"]?["parts"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                .Select(p => (string)p["text"] ?? ""));
        }

        private static Newtonsoft.Json.Linq.JObject ObjetoAnalise(string json)
        {
            // Malformed JSON and a valid non-object, such as an array, both give null.
            try { return Newtonsoft.Json.Linq.JToken.Parse(json ?? "") as Newtonsoft.Json.Linq.JObject; }
            catch (Newtonsoft.Json.JsonReaderException) { return null; }
        }

        private static System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject> IndicadoresAnalise(Newtonsoft.Json.Linq.JObject analise)
        {
            // A missing or non-array "indicators" gives an empty sequence, and non-object items
            // are skipped.
            return (analise?["indicators"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>();
        }

        /// <summary>
        /// Keeps only the JSON object of the model's answer (fences and prose around it removed);
        /// an answer with no object is left as it came.
        /// </summary>
        private string NormalizarACLIFiscalCompletoSomenteVisual(string resultado)
        {
            var limpo = LimparJsonDaIA(resultado);
            return ObjetoAnalise(limpo) != null ? limpo : resultado;
        }

        /// <summary>
        /// For a Central Contábil export, marks the indicators computed by the system (their name
        /// matches a calculated indicator of the data source) so that edits keep them apart.
        /// </summary>
        private string EnriquecerResultadoCentralContabilIndicadoresCalculados(string nomeArquivo, string resultado)
        {
            // Runs only for files whose name starts with "Central Contabil". The data source's
            // indicators are read under the store lock, names are compared case-insensitively, and
            // indicators with no match are left without the flag.
            if (!Path.GetFileNameWithoutExtension(nomeArquivo ?? "").StartsWith("Central Contabil", StringComparison.OrdinalIgnoreCase)) return resultado;
            var analise = ObjetoAnalise(resultado);
            if (analise == null) return resultado;
            System.Collections.Generic.List<CentralContabilIndicadorFonte> calculados;
            lock (PdfAnalysisStoreLock) calculados = LerIndicadoresFonteDadosCentralContabil();
            foreach (var indicador in IndicadoresAnalise(analise))
                if (calculados.Any(c => string.Equals(c.Nome, (string)indicador["name"], StringComparison.OrdinalIgnoreCase)))
                    indicador["calculated"] = true;
            return analise.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Values written in accounting style with parentheses, e.g. "(1.234,56)", are negative:
        /// the numeric value of each indicator period is signed accordingly.
        /// </summary>
        private static string NormalizarResultadoFORPalValoresSinaledos(string nomeArquivo, string resultado)
        {
            // For example, formatted "(1.234,56)" with value 1234.56 becomes -1234.56. A value
            // that is already negative stays negative because of -Abs. Values stored as strings
            // are not changed.
            var analise = ObjetoAnalise(resultado);
            if (analise == null) return resultado;
            foreach (var valor in IndicadoresAnalise(analise).SelectMany(i => (i["values"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()))
            {
                var formatado = ((string)valor["formatted"] ?? "").Trim();
                if (formatado.StartsWith("(") && formatado.EndsWith(")") && valor["value"] != null
                    && (valor["value"].Type == Newtonsoft.Json.Linq.JTokenType.Integer || valor["value"].Type == Newtonsoft.Json.Linq.JTokenType.Float))
                    valor["value"] = -Math.Abs((double)valor["value"]);
            }
            return analise.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Orders the periods of each indicator by year (oldest first), periods without a year
        /// last, so that trends read from left to right.
        /// </summary>
        private static string NormalizarSstatusTemporalConformeAnos(string resultado)
        {
            var analise = ObjetoAnalise(resultado);
            if (analise == null) return resultado;
            // Uses the first 19xx or 20xx year in the period text, so "12/2023" gives 2023 and
            // "1T24" gives int.MaxValue, which sorts it last.
            int Ano(Newtonsoft.Json.Linq.JObject v)
            {
                var m = System.Text.RegularExpressions.Regex.Match((string)v["period"] ?? "", @"(19|20)\d{2}");
                return m.Success ? int.Parse(m.Value) : int.MaxValue;
            }
            foreach (var indicador in IndicadoresAnalise(analise))
                if (indicador["values"] is Newtonsoft.Json.Linq.JArray valores)
                    indicador["values"] = new Newtonsoft.Json.Linq.JArray(valores.OfType<Newtonsoft.Json.Linq.JObject>().OrderBy(Ano).ToArray());
            return analise.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// When asked to compare, fills an indicator's missing trend from its first and last
        /// numeric values (Melhorou/Piorou/Estável; Sem base with fewer than two).
        /// </summary>
        private static string sanitizarResultadoASlibroDiarioCalculosPDF(string resultado, bool nomalizarResultadoPorComparacao)
        {
            // With the flag off, or when the text is not an object, the input is returned
            // unchanged. Indicators with a non-blank trend label are skipped.
            var analise = ObjetoAnalise(resultado);
            if (analise == null || !nomalizarResultadoPorComparacao) return resultado;
            foreach (var indicador in IndicadoresAnalise(analise))
            {
                if (indicador["trend"] is Newtonsoft.Json.Linq.JObject existente && !string.IsNullOrWhiteSpace((string)existente["label"])) continue;
                var numeros = (indicador["values"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>()
                    .Where(v => v["value"] != null && (v["value"].Type == Newtonsoft.Json.Linq.JTokenType.Integer || v["value"].Type == Newtonsoft.Json.Linq.JTokenType.Float))
                    .Select(v => (double)v["value"]).ToList();
                // Only numeric values count. For example, [10, 12.5] gives Melhorou/positive, [5]
                // gives Sem base/neutral, and [8, 8] gives Estável/neutral. A higher last value
                // always reads as Melhorou.
                string rotulo = numeros.Count < 2 ? "Sem base" : numeros[^1] > numeros[0] ? "Melhorou" : numeros[^1] < numeros[0] ? "Piorou" : "Estável";
                string tom = rotulo == "Melhorou" ? "positive" : rotulo == "Piorou" ? "negative" : "neutral";
                indicador["trend"] = new Newtonsoft.Json.Linq.JObject { ["label"] = rotulo, ["tone"] = tom };
            }
            return analise.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Keeps the final answer of an analysis with its job and in ../BIWebIAdb/analises/ID.json.
        /// </summary>
        private void SalvarSaidaAnalise(string analysisId, string resultado)
        {
            // The result goes to the in-memory job first and then to disk. GetFileName keeps only
            // the file-name part of the id, and an existing file for the same id is overwritten.
            AnalysisJobStoreService.SalvarResultado(analysisId, resultado);
            var pasta = Path.Combine(mpathr(), "..", "BIWebIAdb", "analises");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(pasta);
            System.IO.File.WriteAllText(Path.Combine(pasta, Path.GetFileName(analysisId) + ".json"), resultado ?? "", System.Text.Encoding.UTF8);
        }

        #endregion
}



}

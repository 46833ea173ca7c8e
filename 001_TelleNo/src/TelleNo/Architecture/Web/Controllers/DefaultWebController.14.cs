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
        private static readonly object PdfAnalysisStoreLock = new object();

        [HttpPost]
        [RequestSizeLimit(25000000)]
        public async System.Threading.Tasks.Task<IActionResult> ImportarResultadoAnaliseLoteCentralContabil(IFormFile arquivo)
        {
            if (arquivo == null || arquivo.Length == 0 || arquivo.Length > 25000000)
                return BadRequest("Selecione o arquivo resultado-central-contabil-lote.zip válido.");

            var envelopes = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            try
            {
                using (var memoria = new System.IO.MemoryStream())
                {
                    await arquivo.CopyToAsync(memoria);
                    memoria.Position = 0;
                    using (var zip = new System.IO.Compression.ZipArchive(memoria, System.IO.Compression.ZipArchiveMode.Read))
                    {
                        var entradas = zip.Entries.Where(item => item.FullName.StartsWith("resultados/", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(System.IO.Path.GetExtension(item.FullName), ".json", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (entradas.Count == 0 || entradas.Count > 20)
                            return BadRequest("O ZIP deve conter de 1 a 20 arquivos JSON dentro da pasta resultados.");
                        foreach (var entrada in entradas)
                        {
                            if (entrada.Length <= 0 || entrada.Length > 1500000)
                                return BadRequest("Um dos resultados do lote possui tamanho inválido.");
                            using (var reader = new System.IO.StreamReader(entrada.Open(), System.Text.Encoding.UTF8, true))
                                envelopes.Add(Newtonsoft.Json.Linq.JObject.Parse(await reader.ReadToEndAsync()));
                        }
                    }
                }
            }
            catch
            {
                return BadRequest("O arquivo não contém um lote de resultados JSON válido.");
            }

            var identificadores = envelopes.Select(item => item.Value<string>("documentId") ?? "").ToList();
            if (identificadores.Any(string.IsNullOrWhiteSpace) || identificadores.Distinct(StringComparer.Ordinal).Count() != identificadores.Count)
                return BadRequest("O lote contém identificadores ausentes ou duplicados.");

            foreach (var envelope in envelopes)
            {
                var analysis = envelope["analysis"] as Newtonsoft.Json.Linq.JObject;
                if (envelope.Value<int?>("formatVersion") != 1 || !string.Equals(envelope.Value<string>("mode"), "completa", StringComparison.OrdinalIgnoreCase) || analysis == null)
                    return BadRequest("Um dos arquivos não possui o envelope esperado.");
                var indicadores = analysis["indicators"] as Newtonsoft.Json.Linq.JArray;
                var periodos = analysis["periods"] as Newtonsoft.Json.Linq.JArray;
                if (periodos == null || periodos.Count > 60 || indicadores == null || indicadores.Count == 0 || indicadores.Count > 200
                    || string.IsNullOrWhiteSpace(analysis.Value<string>("executiveSummary")) || !(analysis["presentation"] is Newtonsoft.Json.Linq.JObject))
                    return BadRequest("Um dos resultados não contém Indicadores, Resumo executivo e Apresentação completos.");
                if (indicadores.OfType<Newtonsoft.Json.Linq.JObject>().Any(indicador => string.IsNullOrWhiteSpace(indicador.Value<string>("name"))
                    || !(indicador["values"] is Newtonsoft.Json.Linq.JArray valores && valores.Count <= 60)))
                    return BadRequest("Um dos resultados contém indicador inválido.");
                if (analysis.ToString(Newtonsoft.Json.Formatting.None).Length > 500000)
                    return BadRequest("Um dos resultados excede o tamanho permitido.");
            }

            var usuario = Session("login");
            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                var destinos = new System.Collections.Generic.List<(PdfUploadRecord registro, Newtonsoft.Json.Linq.JObject analysis)>();
                foreach (var envelope in envelopes)
                {
                    var registro = registros.FirstOrDefault(item => item.Id == envelope.Value<string>("documentId"));
                    var acesso = AcessoCentralContabil(registro, usuario);
                    if (registro == null || acesso?.Reprocessar != true)
                        return StatusCode(403, "Sem permissão para importar um dos documentos do lote.");
                    var caminhoArquivo = System.IO.Path.Combine(mpath(""), "upload", System.IO.Path.GetFileName(registro.NomeArquivoFisico ?? ""));
                    if (!System.IO.File.Exists(caminhoArquivo))
                        return NotFound("O arquivo físico de um dos documentos não foi encontrado.");
                    if (!string.Equals(envelope.Value<string>("documentSha256"), HashArquivoCentralContabil(caminhoArquivo), StringComparison.OrdinalIgnoreCase))
                        return BadRequest("Um dos resultados não corresponde ao conteúdo atual do documento.");
                    destinos.Add((registro, (Newtonsoft.Json.Linq.JObject)envelope["analysis"]));
                }
                var agora = DateTime.Now;
                foreach (var destino in destinos)
                {
                    var analysis = destino.analysis;
                    var tipo = (analysis.Value<string>("documentType") ?? "OUTRO").Trim();
                    var empresa = (analysis.Value<string>("companyName") ?? "").Trim();
                    if (empresa.Length > 180) empresa = empresa.Substring(0, 180).Trim();
                    var resultado = analysis.ToString(Newtonsoft.Json.Formatting.None);
                    destino.registro.Analises ??= new System.Collections.Generic.List<PdfAnalysisRecord>();
                    destino.registro.Analises.RemoveAll(item => string.Equals(item.Modo, "indicadores", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Modo, "executiva", StringComparison.OrdinalIgnoreCase));
                    destino.registro.Analises.Add(new PdfAnalysisRecord { Id = Guid.NewGuid().ToString("N"), Nome = "Indicadores", Modo = "indicadores", TipoDocumento = tipo, DataHora = agora, Resultado = resultado });
                    destino.registro.Analises.Add(new PdfAnalysisRecord { Id = Guid.NewGuid().ToString("N"), Nome = "Resumo executivo", Modo = "executiva", TipoDocumento = tipo, DataHora = agora, Resultado = resultado });
                    destino.registro.ResultadoApresentacao = ((Newtonsoft.Json.Linq.JObject)analysis["presentation"]).ToString(Newtonsoft.Json.Formatting.None);
                    destino.registro.DataHoraApresentacao = agora;
                    destino.registro.TipoDocumento = tipo;
                    if (string.IsNullOrWhiteSpace(destino.registro.EmpresaDocumento) && !string.IsNullOrWhiteSpace(empresa))
                        destino.registro.EmpresaDocumento = empresa;
                    MarcarCentralContabilComoRascunho(destino.registro);
                }
                SalvarRegistros(registros);
            }
            return Ok(new
            {
                success = true,
                total = envelopes.Count,
                identificadores = identificadores
            });
        }

        [HttpPost]
        public async Task<IActionResult> Analyze([FromBody] AnalyzeDocRequest request)
        {


            if (string.IsNullOrWhiteSpace(request?.FileGuid))
                return BadRequest("FileGuid inválido.");

            var doc = PdfUploadStoreService.ObterPorGuid(request.FileGuid);

            if (doc == null)
                return NotFound("Documento não encontrado na base. Abra o arquivo novamente.");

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

            if (string.IsNullOrWhiteSpace(api_gemini))
                return StatusCode(500, "Chave da API Gemini não configurada.");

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

            _ = Task.Run(async () =>
            {
                var sucesso = false;
                var erro = "";

                try
                {

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Preparando análise",
                        5
                    );

                    AnalysisJobStoreService.AtualizarProgresso(analysisId, "Configurando extração e dados úteis do documento", 9);
                    await MontarConfiguracaoExterna(DescobrirTipoDocumento(includeDownloadReadFinancialHeaderPriorityInstruction(nomeArquivoOriginal, request.Modo, request.Prompt)), nomeArquivoOriginal, request.Modo, request.Prompt);

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Enviando documento e instruções para a IA",
                        12
                    );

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



                    var resultadoIA = await analiseTask;



                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Processando resposta da IA",
                        88
                    );

                    if (string.IsNullOrWhiteSpace(resultadoIA))
                        resultadoIA = "[]";
                    resultadoIA = NormalizarACLIFiscalCompletoSomenteVisual(resultadoIA);
                    resultadoIA = EnriquecerResultadoCentralContabilIndicadoresCalculados(nomeArquivoOriginal, resultadoIA);
                    resultadoIA = NormalizarResultadoFORPalValoresSinaledos(nomeArquivoOriginal, resultadoIA);
                    resultadoIA = NormalizarSstatusTemporalConformeAnos(resultadoIA);
                    resultadoIA = BIWebIA.BIWebIA.sanitizarRespostaLLM(resultadoIA);
                    resultadoIA = sanitizarResultadoASlibroDiarioCalculosPDF(resultadoIA, nomalizarResultadoPorComparacao: true);
                    SalvarSaidaAnalise(analysisId, resultadoIA);

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Aplicando verificação e correções finais",
                        96,
                        "Revisando coerência dos campos extraídos e do JSON final."
                    );

                    sucesso = true;

                }
                catch (Exception ex)
                {
                    erro = ex.Message;
                }
                finally
                {

                    AnalysisJobStoreService.AtualizarProgresso(
                        analysisId,
                        "Concluindo análise",
                        100
                    );

                    AnalysisJobStoreService.Concluir(analysisId, sucesso, erro);

                }

            });

            return Ok(new
            {
                success = true,
                analysisId = analysisId,
                mensagem = "Análise iniciada."
            });
        }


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

                var arquivoFisico = System.IO.Path.GetFileName(registro.NomeArquivoFisico ?? "");
                registros.Remove(registro);
                SalvarRegistros(registros);

                if (!string.IsNullOrWhiteSpace(arquivoFisico)
                    && !registros.Any(r => string.Equals(System.IO.Path.GetFileName(r.NomeArquivoFisico ?? ""), arquivoFisico, StringComparison.OrdinalIgnoreCase)))
                    caminhoExclusao = System.IO.Path.Combine(mpath(""), "upload", arquivoFisico);
            }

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
        [HttpPost]
        public IActionResult DuplicarDashboard()
        {
            try
            {
                string pasta = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/";

                var arquivos = new DirectoryInfo(pasta)
                    .GetFiles("*.xml", SearchOption.TopDirectoryOnly)
                    .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                    .ToList();

                var raizesOrdenadas = arquivos
                    .OrderBy(ExtrairIdRaiz)
                    .ToList();

                int proximoIdRaiz = arquivos.Any()
                    ? arquivos.Max(ExtrairIdRaiz) + 1
                    : 1;

                string novoDashboard = "dashboard" + proximoIdRaiz;
                string novoXml = novoDashboard + ".xml";

                string dashboardOrigem = Session("dashboardid");

                string origemXml = pasta + dashboardOrigem + ".xml";
                string destinoXml = pasta + novoXml;

                if (System.IO.File.Exists(origemXml))
                {
                    System.IO.File.Copy(origemXml, destinoXml);
                }


                string moduloBase = mpath("") + "/intranet/" + Session("modulo");
                string pastaFormatacaoOriginal = moduloBase + "/formatacoes/" + dashboardOrigem;
                string pastaDestino = moduloBase + "/formatacoes/" + novoDashboard;

                if (System.IO.Directory.Exists(pastaFormatacaoOriginal))
                {
                    CopyDirectory(pastaFormatacaoOriginal, pastaDestino);
                    RenomearSecoesFormatacoes(pastaDestino, dashboardOrigem, novoDashboard);
                }

                grava_log(moduloBase, pasta, "", 1);

                // Clona as seções do dashboard original (formatações, painel lateral, fonte de dados)
                // no formatacao.ini com o novo id, para ao salvar no novo não sobrescrever o antigo.
                ClonarSecoesFormatacaoIni(moduloBase + "/formatacao.ini", dashboardOrigem, novoDashboard);

                // Estado de visibilidade do painel lateral de parâmetros/filtros.
                string estadoPainel = Microsoft.VisualBasic.Strings.Trim(rread(moduloBase + "/stateDashboard.ini",
                                                                               "stateDashboard_" + Session("login") + "_" + dashboardOrigem, ""));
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

            if (linhasNovas.Count == 0)
                return;

            linhasOrigem.AddRange(linhasNovas);
            System.IO.File.WriteAllLines(arquivoFormatacao, linhasOrigem, System.Text.Encoding.UTF8);
        }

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
                write(this.mpathr() + "/" + Session("lempresa") + "/modulos.ini", chave, ((object)dados.dataSourceIdSelected).ToString(), this.mpathr() + "/" + Session("lempresa"), "", "");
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


            var options = new CookieOptions
            {
                HttpOnly = true,
                Expires = DateTime.UtcNow.AddDays(-1)
            };
            Response.Cookies.Append(key, value, options);
        }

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

    }



}

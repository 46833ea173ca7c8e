/*
 * Serves the accounting-central endpoints that manage monthly reporting periods per company. They
 * list the months available from a company's configured data source, prepare months, publish or
 * withdraw them from the client menu, and store per-indicator observations, period notes and
 * indicator definitions. Each endpoint reads the companies, periods or indicators store under
 * PdfAnalysisStoreLock, changes entries in the returned list and saves the whole list back inside
 * the same lock. Month keys are "YYYY-MM" strings limited to years 20xx and months 01–12, compared
 * ordinally, while company and indicator ids are compared case-insensitively. Release, observation
 * and note endpoints return 404 until a month has been prepared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;




namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController
    {
        /// <summary>
        /// Lists the months available for a company. Full-access users (configurators or operators)
        /// always query the data source. End users listed in UsuariosFinais get the stored released
        /// months, and query the source only when sincronizarMenu is set and the company has no
        /// stored months at all.
        /// </summary>
        [HttpGet]
        public IActionResult PeriodosDisponiveisFonteDadosCentralContabil(string empresaId, bool sincronizarMenu = false)
        {
            // These are assigned inside the lock but used after it is released, so the data-source
            // query below runs without holding PdfAnalysisStoreLock.
            CentralContabilEmpresa empresa;
            var login = Session("login");
            var acessoTotal = PodeConfigurarFonteDadosCentralContabil() || OperadorCentralContabil(login);
            CentralContabilFonteDadosConfiguracao fonte;
            List<CentralContabilPeriodoFonte> periodos;

            lock (PdfAnalysisStoreLock)
            {
                // A null empresaId becomes an empty string and is trimmed before the
                // case-insensitive match on Id.
                empresa = LerEmpresasCentralContabil().FirstOrDefault(item => string.Equals(item.Id, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                fonte = ResolverFonteDadosCentralContabil(LerFonteDadosCentralContabil(), empresa?.Id ?? "");
                // The full period list for all companies is loaded here; filtering by company
                // happens where it is used.
                periodos = LerPeriodosFonteDadosCentralContabil();
            }

            if (empresa is null)
                return NotFound("Empresa não encontrada.");

            if (!acessoTotal)
            {
                // A null UsuariosFinais is treated as empty, which rejects every login that lacks
                // full access.
                if (!(empresa.UsuariosFinais ?? new List<string>()).Contains(login, StringComparer.OrdinalIgnoreCase))
                    return StatusCode(StatusCodes.Status403Forbidden, "Sem permissão para consultar os períodos desta empresa.");

                var periodosPreparados = periodos
                    .Where(item => string.Equals(item.EmpresaId, empresa.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Keeps stored entries whose Liberado is not false and drops malformed months
                // ("2024-13" is dropped, "2024-07" is kept). The fixed-width format makes ordinal
                // descending order chronological, so "2024-10" sorts before "2024-09".
                var periodosMenu = periodosPreparados
                    .Where(item => item.Liberado != false)
                    .Select(item => item.AnoMes)
                    .Where(item => Regex.IsMatch(item ?? "", @"^20\d{2}-(0[1-9]|1[0-2])$"))
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(item => item, StringComparer.Ordinal)
                    .ToList();

                // End users fall through to the live query only when sincronizarMenu is true and
                // the company has no prepared entries. In every other case they get the stored
                // menu, even an empty one.
                if (periodosMenu.Count > 0 || periodosPreparados.Count > 0 || !sincronizarMenu)
                {
                    return Ok(new
                    {
                        empresaId = empresa.Id,
                        periodos = periodosMenu.Select(item => new { anoMes = item, liberado = true, selecionado = true })
                    });
                }
            }

            // An Erp value of "alterdata" (any case) selects SQL built here for the agent. Any
            // other ERP uses the source's own configured query or procedure.
            var usaAgenteDiretoAlterdata = string.Equals(fonte.Erp, "alterdata", StringComparison.OrdinalIgnoreCase);
            string sqlPeriodos;
            if (usaAgenteDiretoAlterdata)
            {
                // CodigoExterno must parse as an integer from 0 to 99999 so it fits five digits in
                // the table name. Only these digits are interpolated into the SQL text.
                if (!int.TryParse(empresa.CodigoExterno, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codigoEmpresa)
                    || codigoEmpresa < 0 || codigoEmpresa > 99999)
                {
                    return BadRequest("O código externo da empresa não é válido para o Alterdata.");
                }

                // For example, code 42 gives "wcont.sd00042".
                var tabelaSaldos = "wcont.sd" + codigoEmpresa.ToString("D5", CultureInfo.InvariantCulture);

                // Returns distinct balance months up to the month of the company's latest closing
                // date, or of its latest processing date when it has no closing date, newest first
                // and at most 36 rows.
                sqlPeriodos = $@"SELECT TO_CHAR(DATE_TRUNC('month', dtsaldo), 'YYYY-MM') AS ""ANOMES""
FROM {tabelaSaldos}
WHERE dtsaldo IS NOT NULL
  AND DATE_TRUNC('month', dtsaldo) <= (
      SELECT DATE_TRUNC('month', COALESCE(MAX(dtfechamento), MAX(dtmesanoprocessamento)))
      FROM wcont.empcont
      WHERE idempresa = {codigoEmpresa}
  )
GROUP BY DATE_TRUNC('month', dtsaldo)
ORDER BY DATE_TRUNC('month', dtsaldo) DESC
LIMIT 36";
            }
            else
            {
                // A blank QueryPeriodos is accepted only when FontePeriodos is a procedure. In
                // that case the blank text is still passed on as sqlPeriodos.
                if (!UsaProcedureCentralContabil(fonte.FontePeriodos) && string.IsNullOrWhiteSpace(fonte.QueryPeriodos))
                    return BadRequest("Configure a query de períodos da fonte de dados.");

                sqlPeriodos = fonte.QueryPeriodos;
            }

            try
            {
                // The helper controller gets this request's ControllerContext, so its session and
                // request data match the caller's.
                var miBi = new MyBI_AIController(null) { ControllerContext = this.ControllerContext };
                // The Alterdata path uses the agent with the session's "lempresa" value. Other
                // sources go through ExecutarFonteCentralContabil with the company's external
                // code.
                var dados = usaAgenteDiretoAlterdata
                    ? miBi.ExecutarQueryFonteAgente(fonte.Conexao, sqlPeriodos, (Session("lempresa") ?? "").Trim(), 8, fonte.UsuarioConexao)
                    : ExecutarFonteCentralContabil(
                        miBi,
                        fonte.Conexao,
                        fonte.UsuarioConexao,
                        sqlPeriodos,
                        fonte.FontePeriodos,
                        15,
                        empresa.CodigoExterno);
                // The result must expose an ANOMES column; otherwise the validation message is
                // returned as a 400.
                var erro = ValidarColunasQueryFonteCentralContabil(dados, "ANOMES");
                if (erro != null)
                    return BadRequest(erro);
                // The column is found case-insensitively, so a source that returns "anomes" also
                // works.
                var colunaAnoMes = dados.Columns.Cast<DataColumn>().First(item => string.Equals(item.ColumnName, "ANOMES", StringComparison.OrdinalIgnoreCase));
                // Collects every stored month for the company, released or not, so sync only adds
                // months not stored yet.
                var selecionados = periodos
                    .Where(item => string.Equals(item.EmpresaId, empresa.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.AnoMes)
                    .ToHashSet(StringComparer.Ordinal);
                // Null cells become "" and are filtered out by the pattern. Take(36) runs after
                // the descending sort, so the newest 36 months are kept.
                var disponiveis = dados.Rows.Cast<DataRow>()
                    .Select(row => (row[colunaAnoMes]?.ToString() ?? "").Trim())
                    .Where(item => Regex.IsMatch(item, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(item => item, StringComparer.Ordinal)
                    .Take(36)
                    .ToList();

                // Full-access users sync only when the company already has stored months. End
                // users reach this point only with sincronizarMenu set, so for them !acessoTotal
                // alone decides.
                if (sincronizarMenu && (selecionados.Count > 0 || !acessoTotal))
                {
                    lock (PdfAnalysisStoreLock)
                    {
                        // The store is read again under the lock so that saves made by other
                        // requests during the query are not overwritten.
                        var cadastradosAtualizados = LerPeriodosFonteDadosCentralContabil();
                        var alterou = false;
                        foreach (var novoPeriodo in disponiveis.Where(item => !selecionados.Contains(item)))
                        {
                            // Liberado is !acessoTotal: months found for an end user are published
                            // at once, while months found for an operator stay unpublished until
                            // released.
                            cadastradosAtualizados.Add(new CentralContabilPeriodoFonte
                            {
                                EmpresaId = empresa.Id,
                                AnoMes = novoPeriodo,
                                Liberado = !acessoTotal,
                                GeradoPor = login,
                                DataHora = DateTime.Now
                            });
                            selecionados.Add(novoPeriodo);
                            alterou = true;
                        }

                        // The store is written only when at least one month was added.
                        if (alterou)
                            SalvarPeriodosFonteDadosCentralContabil(cadastradosAtualizados);
                    }
                }

                // Returns every month found in the source, including ones not stored, each flagged
                // liberado true and without the selecionado flag of the stored-menu response.
                return Ok(new
                {
                    empresaId = empresa.Id,
                    periodos = disponiveis.Select(item => new { anoMes = item, liberado = true })
                });
            }
            catch (Exception ex)
            {
                // Any failure in the query, validation or sync is logged with the external code
                // and turned into the same 400 message.
                grava_log("Indicadores Empresariais - períodos disponíveis", ex.Message, empresa.CodigoExterno, 0);
                return BadRequest("Não foi possível consultar os períodos disponíveis em até 8 segundos.");
            }
        }

        /// <summary>
        /// Prepares the requested months for a company. Only configurators and operators may do
        /// this, and the company must already have at least one saved indicator.
        /// </summary>
        [HttpPost]
        public IActionResult GerarPeriodosFonteDadosCentralContabil([FromBody] CentralContabilGerarPeriodosFonteRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
                return StatusCode(StatusCodes.Status403Forbidden, "Sem permissão para gerar períodos.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            // Invalid months are dropped silently and duplicates merged, keeping at most the first
            // 36 in request order. For example, ["2024-05", " 2024-05", "2024-5"] becomes
            // ["2024-05"].
            var periodosSelecionados = (request?.Periodos ?? new List<string>())
                .Select(item => (item ?? "").Trim())
                .Where(item => Regex.IsMatch(item, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                .Distinct(StringComparer.Ordinal)
                .Take(36)
                .ToList();

            // A request whose months were all rejected by the filter is answered like an empty
            // one.
            if (string.IsNullOrWhiteSpace(empresaId) || periodosSelecionados.Count == 0)
                return BadRequest("Selecione ao menos um período para gerar.");

            lock (PdfAnalysisStoreLock)
            {
                // The whole company list is kept because the found company is modified and the
                // list is saved at the end.
                var cadastrados = LerEmpresasCentralContabil();
                var empresa = cadastrados.FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
                if (empresa is null)
                    return NotFound("Empresa não encontrada.");

                var indicadores = LerIndicadoresFonteDadosCentralContabil()
                    .Where(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (indicadores.Count == 0)
                    return BadRequest("Salve ao menos um indicador antes de gerar os períodos.");

                var periodos = LerPeriodosFonteDadosCentralContabil();
                foreach (var anoMes in periodosSelecionados)
                {
                    // An existing entry is matched by case-insensitive company id and exact month.
                    // It keeps its Liberado value, so preparing a published month again does not
                    // hide it.
                    var existente = periodos.FirstOrDefault(item =>
                        string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.AnoMes, anoMes, StringComparison.Ordinal));
                    if (existente is null)
                    {
                        existente = new CentralContabilPeriodoFonte
                        {
                            EmpresaId = empresaId,
                            AnoMes = anoMes,
                            // Preparado inicialmente bloqueado; o contador libera após conferência.
                            Liberado = false
                        };
                        periodos.Add(existente);
                    }

                    // Both new and existing entries record who prepared them and when.
                    existente.GeradoPor = login;
                    existente.DataHora = DateTime.Now;
                }

                // The period and company stores are saved in separate calls; the company is marked
                // visible in the menu after its months are saved.
                SalvarPeriodosFonteDadosCentralContabil(periodos);
                empresa.VisivelMenu = true;
                SalvarEmpresasCentralContabil(cadastrados);
            }

            // quantidade counts every normalized month, including ones that were already prepared.
            return Ok(new { sucesso = true, quantidade = periodosSelecionados.Count, periodos = periodosSelecionados });
        }

        /// <summary>
        /// Publishes or withdraws one prepared month for a company. Only configurators and
        /// operators may do this.
        /// </summary>
        [HttpPost]
        public IActionResult DefinirLiberacaoPeriodoFonteDadosCentralContabil([FromBody] CentralContabilLiberarPeriodoFonteRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
                return StatusCode(StatusCodes.Status403Forbidden, "Sem permissão para liberar períodos.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            var anoMes = (request?.AnoMes ?? "").Trim();
            // A non-empty empresaId here means request is not null, so request.Liberar can be read
            // below.
            if (string.IsNullOrWhiteSpace(empresaId) || !Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                return BadRequest("Empresa e período são obrigatórios.");

            lock (PdfAnalysisStoreLock)
            {
                var empresa = LerEmpresasCentralContabil()
                    .FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
                if (empresa is null)
                    return NotFound("Empresa não encontrada.");

                var periodos = LerPeriodosFonteDadosCentralContabil();
                // The month is compared exactly, while the company id is compared
                // case-insensitively.
                var periodo = periodos.FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);
                if (periodo is null)
                    return NotFound("O período ainda não foi preparado para esta empresa.");

                // Publicar ou retirar do menu do cliente é uma ação independente do preparo.
                periodo.Liberado = request.Liberar;
                periodo.GeradoPor = login;
                periodo.DataHora = DateTime.Now;
                SalvarPeriodosFonteDadosCentralContabil(periodos);
                return Ok(new { sucesso = true, liberado = request.Liberar });
            }
        }

        /// <summary>
        /// Applies one Liberar value to every prepared month of a company and reports how many were
        /// changed.
        /// </summary>
        [HttpPost]
        public IActionResult DefinirLiberacaoPeriodosEmpresaFonteDadosCentralContabil([FromBody] CentralContabilLiberarEmpresaRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
                return StatusCode(StatusCodes.Status403Forbidden, "Sem permissão para liberar períodos.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(empresaId))
                return BadRequest("Empresa é obrigatória.");

            lock (PdfAnalysisStoreLock)
            {
                var empresa = LerEmpresasCentralContabil()
                    .FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
                if (empresa is null)
                    return NotFound("Empresa não encontrada.");

                var periodos = LerPeriodosFonteDadosCentralContabil();
                var periodosEmpresa = periodos
                    .Where(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // A company with no prepared months is answered with 404 rather than an empty
                // success.
                if (periodosEmpresa.Count == 0)
                    return NotFound("A empresa ainda não possui períodos preparados.");

                // The entries are shared with periodos, so changing them here changes the list
                // saved below.
                foreach (var periodo in periodosEmpresa)
                {
                    periodo.Liberado = request.Liberar;
                    periodo.GeradoPor = login;
                    periodo.DataHora = DateTime.Now;
                }

                SalvarPeriodosFonteDadosCentralContabil(periodos);
                return Ok(new { sucesso = true, liberado = request.Liberar, quantidade = periodosEmpresa.Count });
            }
        }

        /// <summary>
        /// Stores a client-facing and an internal observation for one indicator in one prepared
        /// month. Users who manage accounting users may also do this.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarObservacaoIndicadorFonteDadosCentralContabil([FromBody] CentralContabilObservacaoIndicadorRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login) && !PodeGerenciarUsuariosContabeisCentralContabil())
                return StatusCode(StatusCodes.Status403Forbidden, "Somente contador ou administrador pode editar a observação.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            var anoMes = (request?.AnoMes ?? "").Trim();
            var indicadorId = (request?.IndicadorId ?? "").Trim();
            var observacao = (request?.Observacao ?? "").Trim();
            var observacaoInterna = (request?.ObservacaoInterna ?? "").Trim();
            // The company is not looked up separately; an unknown company ends in the 404 for an
            // unprepared month.
            if (string.IsNullOrWhiteSpace(empresaId) || string.IsNullOrWhiteSpace(indicadorId)
                || !Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
                return BadRequest("Empresa, período e indicador são obrigatórios.");
            // The 2000-character limits apply to the trimmed text.
            if (observacao.Length > 2000)
                return BadRequest("A observação deve ter no máximo 2.000 caracteres.");
            if (observacaoInterna.Length > 2000)
                return BadRequest("A observação interna deve ter no máximo 2.000 caracteres.");

            lock (PdfAnalysisStoreLock)
            {
                var periodos = LerPeriodosFonteDadosCentralContabil();
                var periodo = periodos.FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);
                if (periodo is null)
                    return NotFound("O período ainda não foi preparado para esta empresa.");

                // Each dictionary is created with case-insensitive keys when missing. Sending
                // blank text deletes that indicator's entry, and removing an absent key changes
                // nothing.
                periodo.ObservacoesIndicadores ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(observacao))
                    periodo.ObservacoesIndicadores.Remove(indicadorId);
                else
                    periodo.ObservacoesIndicadores[indicadorId] = observacao;
                periodo.ObservacoesInternasIndicadores ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(observacaoInterna))
                    periodo.ObservacoesInternasIndicadores.Remove(indicadorId);
                else
                    periodo.ObservacoesInternasIndicadores[indicadorId] = observacaoInterna;
                // Editing notes also overwrites GeradoPor and DataHora, the same fields that
                // record preparation and release.
                periodo.GeradoPor = login;
                periodo.DataHora = DateTime.Now;
                SalvarPeriodosFonteDadosCentralContabil(periodos);
            }

            return Ok(new { sucesso = true, observacao, observacaoInterna });
        }

        /// <summary>
        /// Stores the client and internal note of one section of a prepared month. The accepted
        /// sections are "indicadores" and "executiva", matched in any case.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarNotasPeriodoFonteDadosCentralContabil([FromBody] CentralContabilNotasPeriodoRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login) && !PodeGerenciarUsuariosContabeisCentralContabil())
                return StatusCode(StatusCodes.Status403Forbidden, "Somente contador ou administrador pode editar as notas.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            var anoMes = (request?.AnoMes ?? "").Trim();
            // Lowercasing lets "Indicadores" or "EXECUTIVA" pass the section check below.
            var secao = (request?.Secao ?? "").Trim().ToLowerInvariant();
            var nota = (request?.Cliente ?? "").Trim();
            var notaInterna = (request?.Interna ?? "").Trim();
            if (string.IsNullOrWhiteSpace(empresaId) || !Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$")
                || (secao != "indicadores" && secao != "executiva"))
                return BadRequest("Empresa, período e seção são obrigatórios.");
            if (nota.Length > 5000 || notaInterna.Length > 5000)
                return BadRequest("Cada nota deve ter no máximo 5.000 caracteres.");

            lock (PdfAnalysisStoreLock)
            {
                var periodos = LerPeriodosFonteDadosCentralContabil();
                var periodo = periodos.FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);
                if (periodo is null)
                    return NotFound("O período ainda não foi preparado para esta empresa.");
                // "indicadores" writes the indicator notes and "executiva" writes the summary
                // notes. Blank notes are stored as empty strings, not removed.
                if (secao == "indicadores")
                {
                    periodo.NotaClienteIndicadores = nota;
                    periodo.NotaInternaIndicadores = notaInterna;
                }
                else
                {
                    periodo.NotaClienteResumo = nota;
                    periodo.NotaInternaResumo = notaInterna;
                }
                periodo.GeradoPor = login;
                periodo.DataHora = DateTime.Now;
                SalvarPeriodosFonteDadosCentralContabil(periodos);
            }

            return Ok(new { sucesso = true, nota, notaInterna });
        }

        /// <summary>
        /// Creates or updates one indicator definition for a company. Values are copied field by
        /// field from the request into the stored object, so request fields not listed here are
        /// ignored.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarIndicadorFonteDadosCentralContabil([FromBody] CentralContabilIndicadorFonte request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
                return StatusCode(StatusCodes.Status403Forbidden, "Sem permissão para salvar indicadores.");

            var empresaId = (request?.EmpresaId ?? "").Trim();
            var indicadorId = (request?.IndicadorId ?? "").Trim();
            var nome = (request?.Nome ?? "").Trim();
            var categoria = (request?.Categoria ?? "").Trim();
            var parametro = (request?.Parametro ?? "").Trim();
            // Only an explicit true marks the indicator as pending; null or false leave it
            // configured.
            var pendenteConfiguracao = request?.PendenteConfiguracao == true;
            var formula = (request?.Formula ?? "").Trim();
            var expressao = (request?.Expressao ?? "").Trim();
            // Blank account codes are dropped, the rest are trimmed, merged case-insensitively and
            // capped at 2000.
            var contas = (request?.Contas ?? new List<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2000)
                .ToList();
            // Each {…} token becomes an account code. For example, "{1.01} + {1.02} - {1.01}"
            // yields ["1.01", "1.02"].
            var contasDaFormula = Regex.Matches(expressao, @"\{([^{}]+)\}")
                .Cast<Match>()
                .Select(match => match.Groups[1].Value.Trim())
                .Where(conta => !string.IsNullOrWhiteSpace(conta))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2000)
                .ToList();
            // A lista visual preserva a ordem/seleção do contador; a fórmula é a
            // fonte do cálculo. Se ambas divergirem, a execução soma apenas os
            // códigos usados na fórmula para evitar duplicidades ocultas.
            if (contasDaFormula.Count > 0)
                contas = contasDaFormula;

            // These checks run after the account lists are built, so an invalid request still
            // causes no store write.
            if (string.IsNullOrWhiteSpace(empresaId) || string.IsNullOrWhiteSpace(indicadorId) || string.IsNullOrWhiteSpace(nome))
                return BadRequest("Empresa e indicador são obrigatórios.");
            if (nome.Length > 120 || categoria.Length > 80 || parametro.Length > 120 || formula.Length > 500 || expressao.Length > 4000)
                return BadRequest("O indicador informado é muito extenso.");
            // A blank formula is allowed only for an indicator flagged as pending configuration.
            if (string.IsNullOrWhiteSpace(expressao) && !pendenteConfiguracao)
                return BadRequest("Monte a fórmula do indicador.");
            // Only letters, digits, underscore, braces, whitespace, + - * / ( ) . and commas are
            // allowed. "{1.01}*2" passes, while "{1.01}%2" is rejected.
            if (!string.IsNullOrWhiteSpace(expressao) && !Regex.IsMatch(expressao, @"^[A-Za-z0-9_{}\s+\-*/().,]+$"))
                return BadRequest("A fórmula contém caracteres inválidos.");

            lock (PdfAnalysisStoreLock)
            {
                var empresas = LerEmpresasCentralContabil();
                var empresa = empresas.FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
                if (empresa is null)
                    return NotFound("Empresa não encontrada.");

                var indicadores = LerIndicadoresFonteDadosCentralContabil();
                // A match needs both ids, each compared case-insensitively; otherwise a new entry
                // is created with the trimmed ids.
                var atual = indicadores.FirstOrDefault(item =>
                    string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.IndicadorId, indicadorId, StringComparison.OrdinalIgnoreCase));
                if (atual is null)
                {
                    atual = new CentralContabilIndicadorFonte { EmpresaId = empresaId, IndicadorId = indicadorId };
                    indicadores.Add(atual);
                }

                atual.Nome = nome;
                atual.Categoria = categoria;
                atual.Parametro = parametro;
                atual.PendenteConfiguracao = pendenteConfiguracao;
                atual.Formula = formula;
                atual.Expressao = expressao;
                atual.Contas = contas;
                atual.EditadoPor = login;
                atual.DataHora = DateTime.Now;
                SalvarIndicadoresFonteDadosCentralContabil(indicadores);
            }

            // quantidade counts the saved accounts, which are the formula's accounts whenever the
            // formula references any.
            return Ok(new { sucesso = true, quantidade = contas.Count });
        }
    }
}

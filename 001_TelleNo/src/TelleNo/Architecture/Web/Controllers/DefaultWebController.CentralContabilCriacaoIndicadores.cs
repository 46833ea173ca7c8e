/*
 * Serves a GET request that loads one company's chart of accounts from its configured data source,
 * adds this company's stored calculated accounts, and returns them with the indicators linked to
 * those calculations. Stored records are read under PdfAnalysisStoreLock, and the external query
 * runs outside that lock. Alterdata sources use a built-in query with the company code inserted,
 * while other sources use the configured query with parameters applied. The rows are filtered,
 * deduplicated and sorted, and calculated accounts are added as children. The company's
 * PossuiPlanoContas flag is then updated under the same lock before the JSON is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TelleNo.Architecture.Web.Services;
using TelleNo.Architecture.Web;
using Microsoft.AspNetCore.Mvc;
using BIWebIA;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        [HttpGet]
        public IActionResult DadosCriacaoIndicadoresCentralContabil(string empresaId)
        {
            string usuario = Session("login");
            // Users who can configure the source or are operators skip the per-company
            // UsuariosFinais check below.
            bool administrador = PodeConfigurarFonteDadosCentralContabil() || OperadorCentralContabil(usuario);
            CentralContabilEmpresa empresa;
            CentralContabilFonteDadosConfiguracao fonte;
            List<CentralContabilIndicadorFonte> historicoIndicadores;
            List<CentralContabilCalculoFonte> calculos;
            // The same lock guards the flag write near the end; all lookups finish here so the
            // query below runs without holding it.
            lock (PdfAnalysisStoreLock)
            {
                empresa = LerEmpresasCentralContabil().FirstOrDefault(item => item.Id == empresaId);
                // An unknown company still resolves a source with an empty id; the not-found
                // response is only returned after the lock is released.
                fonte = ResolverFonteDadosCentralContabil(LerFonteDadosCentralContabil(), empresa?.Id ?? "");
                historicoIndicadores = LerIndicadoresFonteDadosCentralContabil();
                calculos = LerCalculosFonteDadosCentralContabil().Where(item => item.EmpresaId == empresaId).ToList();
            }

            if (empresa == null)
                return NotFound("Empresa não encontrada.");
            // A null user list counts as empty, and logins are compared case-insensitively.
            if (!administrador && !(empresa.UsuariosFinais ?? new List<string>()).Contains(usuario, StringComparer.OrdinalIgnoreCase))
                return StatusCode(403, "Sem permissão para consultar o plano de contas.");
            if (string.IsNullOrWhiteSpace(empresa.CodigoExterno))
                return BadRequest("Esta empresa ainda não está vinculada a uma empresa da fonte de dados.");
            // Procedure-based sources need only a connection; any other source also needs query
            // text.
            if (string.IsNullOrWhiteSpace(fonte.Conexao) || (!UsaProcedureCentralContabil(fonte.FontePlano) && string.IsNullOrWhiteSpace(fonte.Query)))
                return BadRequest("Configure e salve a fonte de dados antes de montar os indicadores.");

            var alterdata = string.Equals(fonte.Erp, "alterdata", StringComparison.OrdinalIgnoreCase);
            // The Alterdata code is pasted straight into SQL text, so it must parse as an integer:
            // "123" passes, "12A" is rejected.
            if (alterdata && !long.TryParse(empresa.CodigoExterno, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return BadRequest("O código externo da empresa não é válido para o Alterdata.");

            var sql = alterdata ? QueryAlterdataPlanoContasCentralContabil() : fonte.Query;
            var sqlFinal = alterdata ?
                sql.Replace("{{EMPRESA_ID}}", empresa.CodigoExterno, StringComparison.OrdinalIgnoreCase) :
                AplicarParametrosQueryFonteCentralContabil(sql, empresa.CodigoExterno, "", null);
            DataTable tabela;
            try
            {
                var controller = new MyBI_AIController(null);
                controller.ControllerContext = ControllerContext;
                tabela = ExecutarFonteCentralContabil(controller, fonte.Conexao, fonte.UsuarioConexao, sqlFinal, fonte.FontePlano, 30, empresa.CodigoExterno, "", null);
                // Every listed column must exist; otherwise the helper's message is returned as a
                // 400.
                var erroColunas = ValidarColunasQueryFonteCentralContabil(tabela, "EMPRESA_ID", "EMPRESA", "PLANO_ID", "CONTA_ID", "CLASSIFICACAO", "CLASSIFICACAO_PAI", "NIVEL", "CONTA", "TIPO_CONTA", "NATUREZA_CONTA");
                if (erroColunas != null)
                    return BadRequest(erroColunas);
            }
            catch (Exception ex)
            {
                // The log keeps the real error, but the client always gets the generic 30-second
                // message.
                grava_log("Indicadores Empresariais - plano de contas", ex.Message, fonte.Conexao);
                return BadRequest("Não foi possível carregar o plano de contas; a consulta é interrompida após 30 segundos.");
            }

            var linhas = tabela.Rows.Cast<DataRow>();
            // The filter applies only when the column exists, comparing trimmed text ordinally, so
            // " 15 " matches a code of "15".
            if (tabela.Columns.Cast<DataColumn>().Any(c => c.ColumnName.Equals("EMPRESA_ID", StringComparison.OrdinalIgnoreCase)))
                linhas = linhas.Where(l => l["EMPRESA_ID"].ToString().Trim() == empresa.CodigoExterno.Trim());

            var linhasLista = linhas.ToList();
            // An empty Alterdata result falls back to the built-in query, but only when the text
            // that ran differs from it.
            if (linhasLista.Count == 0 && alterdata)
            {
                var sqlPadrao = QueryAlterdataPlanoContasCentralContabil().Replace("{{EMPRESA_ID}}", empresa.CodigoExterno, StringComparison.OrdinalIgnoreCase);
                if (!string.Equals(sqlFinal, sqlPadrao, StringComparison.Ordinal))
                {
                    try
                    {
                        var controller = new MyBI_AIController(null);
                        controller.ControllerContext = ControllerContext;
                        // The session "lempresa" value is trimmed, or empty when absent; a failure
                        // here is only logged, so the list stays empty.
                        var tabelaPadrao = controller.ExecutarQueryFonteAgente(fonte.Conexao, sqlPadrao, (Session("lempresa") ?? "").Trim(), 30, fonte.UsuarioConexao);
                        linhasLista = tabelaPadrao.Rows.Cast<DataRow>().Where(l => l["EMPRESA_ID"] != null && l["EMPRESA_ID"].ToString().Trim() == empresa.CodigoExterno.Trim()).ToList();
                    }
                    catch (Exception ex)
                    {
                        grava_log("Indicadores Empresariais - plano de contas padrão", ex.Message, fonte.Conexao);
                    }
                }
            }

            // Rows missing a classification or account id are dropped, duplicate classifications
            // keep their first row (case-insensitive), and the list is capped at 10000 before
            // calculated accounts are added.
            var contas = linhasLista.Select(l => new
            {
                plano_id = "VIRTUAL",
                conta_id = l["CONTA_ID"].ToString().Trim(),
                classificacao = l["CLASSIFICACAO"].ToString().Trim(),
                classificacao_pai = l["CLASSIFICACAO_PAI"] == null ? "" : l["CLASSIFICACAO_PAI"].ToString().Trim(),
                nivel = l["NIVEL"].ToString().Trim(),
                conta = l["CONTA"].ToString().Trim(),
                tipo_conta = l["TIPO_CONTA"].ToString().Trim(),
                natureza_conta = l["NATUREZA_CONTA"].ToString().Trim(),
                selecionavel = true
            })
                .Where(l => !string.IsNullOrWhiteSpace(l.classificacao) && !string.IsNullOrWhiteSpace(l.conta_id))
                .GroupBy(l => l.classificacao, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(l => l.classificacao, StringComparer.OrdinalIgnoreCase)
                .Take(10000)
                .ToList();
            // Tracks the classifications already used so each calculated account gets a distinct
            // one.
            var classificacoes = contas.Select(l => l.classificacao).Where(l => !string.IsNullOrWhiteSpace(l)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Calculations are added only when the source returned at least one account and the
            // calculation has a ContaId.
            foreach (var item in calculos.Where(c => contas.Count > 0 && !string.IsNullOrWhiteSpace(c.ContaId)))
            {
                var contaPai = contas.FirstOrDefault(c => string.Equals(c.conta_id, item.ContaId, StringComparison.OrdinalIgnoreCase))?.classificacao ?? "";
                // The calculation's own classification is used first. Otherwise the matched
                // account's classification plus ".0" is used, or ContaId when nothing matches. For
                // example, parent "1.1" gives "1.1.0", and "1.1.00" if that is taken.
                var classificacao = !string.IsNullOrWhiteSpace(item.Classificacao) ? item.Classificacao.Trim() : string.IsNullOrWhiteSpace(contaPai) ? item.ContaId : $"{contaPai}.0";
                while (classificacoes.Contains(classificacao)) classificacao += "0";
                classificacoes.Add(classificacao);
                // The parent is the text before the last dot and the level is the dot count plus
                // one: "1.1.0" gives parent "1.1" and level 3.
                var posicao = classificacao.LastIndexOf('.');
                contas.Add(new
                {
                    plano_id = "VIRTUAL",
                    conta_id = item.ContaId,
                    classificacao,
                    classificacao_pai = posicao > 0 ? classificacao.Substring(0, posicao) : "",
                    nivel = (classificacao.Count(c => c == '.') + 1).ToString(CultureInfo.InvariantCulture),
                    conta = item.Nome,
                    tipo_conta = "A",
                    natureza_conta = "Calculada",
                    selecionavel = true
                });
            }
            // Re-sorting places each appended calculated account under its parent in
            // classification order.
            contas.Sort((a, b) => string.Compare(a.classificacao, b.classificacao, StringComparison.OrdinalIgnoreCase));
            lock (PdfAnalysisStoreLock)
            {
                // The companies are re-read under the lock and saved only when the flag actually
                // changes.
                var empresas = LerEmpresasCentralContabil();
                var empresaAtual = empresas.FirstOrDefault(item => item.Id == empresaId);
                var temPlanoContas = contas.Count > 0;
                if (empresaAtual != null && empresaAtual.PossuiPlanoContas != temPlanoContas)
                {
                    empresaAtual.PossuiPlanoContas = temPlanoContas;
                    SalvarEmpresasCentralContabil(empresas);
                }
            }

            // Only indicators that use a calculation's ContaId or share a calculation's name
            // (case-insensitive) are returned.
            return Ok(new
            {
                empresa = new { empresa.Id, empresa.Nome, empresa.CodigoExterno, empresa.Erp, PossuiPlanoContas = contas.Count > 0 },
                contas,
                indicadores = historicoIndicadores.Where(i => calculos.Any(c => (i.Contas ?? new List<string>()).Contains(c.ContaId, StringComparer.OrdinalIgnoreCase)
                    || string.Equals(c.Nome, i.Nome, StringComparison.OrdinalIgnoreCase))).Select(i => new { Id = i.IndicadorId, i.Nome, i.Categoria, i.Expressao, Contas = i.Contas ?? new List<string>(), i.PendenteConfiguracao, i.EditadoPor, i.DataHora })
            });
        }
    }
}

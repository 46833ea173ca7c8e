/*
 * Imports companies from the configured accounting data source and maintains per-company
 * calculated accounts defined by formulas. Company generation reads the saved source settings,
 * confirms the connection is still offered for the configured user, and runs the company query
 * with a 30-second limit. It then deduplicates the rows by EMPRESA_ID and merges them into the
 * stored company list. The calculation actions list, upsert and delete formula entries keyed by
 * company and calculation id. Every read-modify-save of the stored lists runs inside
 * PdfAnalysisStoreLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        [HttpPost]
        public IActionResult GerarEmpresasFonteDadosCentralContabil()
        {
            // Gated only by PodeConfigurarFonteDadosCentralContabil; operators accepted by the
            // calculation actions are refused here with 403.
            if (!PodeConfigurarFonteDadosCentralContabil()) return StatusCode(403, "Somente o administrador pode gerar empresas pela fonte de dados.");

            CentralContabilFonteDadosConfiguracao configuracao;
            // The lock is held only while reading the settings and is released before the external
            // query, so the store is not blocked for up to 30 seconds.
            lock (PdfAnalysisStoreLock)
            {
                configuracao = LerFonteDadosCentralContabil();
            }

            if (string.IsNullOrWhiteSpace(configuracao.Conexao)) return BadRequest("Configure e salve a fonte de dados antes de gerar as empresas.");
            // The saved connection must still appear with the same name and the same user, both
            // compared case-insensitively; a renamed or removed connection stops generation.
            if (!ConexoesCentralContabil().Any(item => string.Equals(item.Nome, configuracao.Conexao, StringComparison.OrdinalIgnoreCase) && string.Equals(item.Usuario, configuracao.UsuarioConexao, StringComparison.OrdinalIgnoreCase)))
            {
                return BadRequest("A conexão configurada não está mais disponível para esta empresa.");
            }

            System.Data.DataTable rows;
            List<(string Codigo, string Nome)> empresas;
            try
            {
                var consultaController = new MyBI_AIController(null) { ControllerContext = ControllerContext };
                // For the Alterdata ERP a fixed built-in query replaces whatever query was saved
                // in the settings.
                var empresaQuery = string.Equals(configuracao.Erp, "alterdata", StringComparison.OrdinalIgnoreCase) ? QueryAlterdataEmpresasCentralContabil() : configuracao.Query;
                // Both query checks are skipped when the plan source uses a procedure; otherwise
                // the query must exist and must list every company in one run, so the per-company
                // placeholder is refused.
                if (!UsaProcedureCentralContabil(configuracao.FontePlano) && string.IsNullOrWhiteSpace(empresaQuery)) return BadRequest("Informe a query do plano de contas. Ela também deve retornar EMPRESA_ID e EMPRESA.");
                if (!UsaProcedureCentralContabil(configuracao.FontePlano) && empresaQuery.Contains("{{EMPRESA_ID}}", StringComparison.OrdinalIgnoreCase)) return BadRequest("Para gerar empresas, a query do plano de contas deve retornar todas as empresas e não pode exigir {{EMPRESA_ID}}.");
                // 30 is the timeout in seconds, matching the message returned when the query
                // fails.
                rows = ExecutarFonteCentralContabil(consultaController, configuracao.Conexao, configuracao.UsuarioConexao, empresaQuery, configuracao.FontePlano, 30, "", "", null);
                // Returns an error message when a required alias is absent, or null when both
                // columns exist.
                var erroColunasEmpresas = ValidarColunasQueryFonteCentralContabil(rows, "EMPRESA_ID", "EMPRESA");
                if (erroColunasEmpresas != null) return BadRequest(erroColunasEmpresas);
            }
            catch (Exception error)
            {
                // The exception text goes only to the log; the client gets a generic message.
                grava_log("Indicadores Empresariais - gerar empresas", error.Message, configuracao.Conexao, 0);
                return BadRequest("Não foi possível consultar as empresas. Verifique a conexão e tente novamente; a consulta é interrompida após 30 segundos.");
            }

            // Example: rows (" 001 ","Alfa"), ("001","Alfa Ltda"), ("002","") and ("002","Beta")
            // trim to codes 001, 001 and 002. The blank-name row is dropped and the first 001
            // wins, giving Alfa and Beta. The 10000 cap applies after deduplication.
            empresas = rows.Rows.Cast<DataRow>()
                .Select(row => (Codigo: (row["EMPRESA_ID"]?.ToString() ?? "").Trim(), Nome: (row["EMPRESA"]?.ToString() ?? "").Trim()))
                .Where(item => !string.IsNullOrWhiteSpace(item.Codigo) && !string.IsNullOrWhiteSpace(item.Nome))
                .GroupBy(item => item.Codigo, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(10000)
                .ToList();

            if (empresas.Count == 0) return BadRequest("A consulta não retornou empresas com os aliases EMPRESA_ID e EMPRESA.");

            var adicionadas = 0;
            var atualizadas = 0;
            lock (PdfAnalysisStoreLock)
            {
                var todas = LerEmpresasCentralContabil();
                // Before merging, every company that has an external code gets PossuiPlanoContas
                // recomputed, so companies missing from this result become false. Companies
                // without a code are left unchanged.
                var codigosComPlano = empresas.Select(item => item.Codigo).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var empresaExistente in todas.Where(item => !string.IsNullOrWhiteSpace(item.CodigoExterno)))
                    empresaExistente.PossuiPlanoContas = codigosComPlano.Contains(empresaExistente.CodigoExterno);
                foreach (var item in empresas)
                {
                    // Matching by external code comes first. Otherwise an uncoded company with the
                    // same name, ignoring case, is adopted and receives the code in the update
                    // branch.
                    var empresa = todas.FirstOrDefault(e => string.Equals(e.CodigoExterno, item.Codigo, StringComparison.OrdinalIgnoreCase)) ?? todas.FirstOrDefault(e => string.IsNullOrWhiteSpace(e.CodigoExterno) && string.Equals(e.Nome, item.Nome, StringComparison.OrdinalIgnoreCase));
                    // Names are cut to 120 characters before the comparison below, so a long
                    // source name is not seen as changed on every run.
                    var nome = item.Nome.Length > 120 ? item.Nome.Substring(0, 120) : item.Nome;
                    if (empresa == null)
                    {
                        // New companies start hidden from the menu and are marked as having a
                        // chart of accounts.
                        todas.Add(new CentralContabilEmpresa
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            Nome = nome,
                            DataHora = DateTime.Now,
                            CodigoExterno = item.Codigo,
                            Erp = configuracao.Erp,
                            ConexaoFonteDados = configuracao.Conexao,
                            UsuarioConexaoFonteDados = configuracao.UsuarioConexao,
                            PossuiPlanoContas = true,
                            VisivelMenu = false
                        });
                        adicionadas++;
                    }
                    else if (!string.Equals(empresa.Nome, nome, StringComparison.Ordinal) || !string.Equals(empresa.CodigoExterno, item.Codigo, StringComparison.Ordinal) || !string.Equals(empresa.Erp, configuracao.Erp, StringComparison.Ordinal) || !string.Equals(empresa.ConexaoFonteDados, configuracao.Conexao, StringComparison.Ordinal) || !string.Equals(empresa.UsuarioConexaoFonteDados, configuracao.UsuarioConexao, StringComparison.Ordinal))
                    {
                        empresa.Nome = nome;
                        empresa.CodigoExterno = item.Codigo;
                        empresa.Erp = configuracao.Erp;
                        empresa.ConexaoFonteDados = configuracao.Conexao;
                        empresa.UsuarioConexaoFonteDados = configuracao.UsuarioConexao;
                        empresa.PossuiPlanoContas = true;
                        atualizadas++;
                    }
                    else empresa.PossuiPlanoContas = true;
                }
                // The whole list is saved once, after all merges and flag resets.
                SalvarEmpresasCentralContabil(todas);
            }

            // total counts deduplicated companies, not raw query rows.
            return Ok(new { success = true, novas = adicionadas, atualizadas, total = empresas.Count });
        }

        [HttpGet]
        public IActionResult ConfiguracaoCalculosFonteDadosCentralContabil()
        {
            var login = Session("login");
            // Unlike generation, operators returned by OperadorCentralContabil may also read and
            // edit calculations.
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login)) return StatusCode(403, "Sem permissão para configurar cálculos.");
            lock (PdfAnalysisStoreLock)
            {
                // Only companies with an external code are listed, the same set the save action
                // accepts.
                var empresas = LerEmpresasCentralContabil()
                    .Where(item => !string.IsNullOrWhiteSpace(item.CodigoExterno))
                    .OrderBy(item => item.Nome, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var calculos = LerCalculosFonteDadosCentralContabil();
                return Ok(new
                {
                    empresas = empresas.Select(item => new { item.Id, item.Nome }),
                    calculos = calculos.Select(item => new { item.EmpresaId, item.CalculoId, item.ContaId, item.Classificacao, item.Nome, item.Expressao, item.Contas, item.EditadoPor, item.DataHora })
                });
            }
        }

        [HttpPost]
        public IActionResult SalvarCalculoFonteDadosCentralContabil([FromBody] CentralContabilCalculoFonteRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login)) return StatusCode(403, "Sem permissão para configurar cálculos.");
            // A null body is tolerated: every field falls back to an empty string and fails the
            // checks below.
            var contaId = (request?.ContaId ?? "").Trim();
            var classificacao = (request?.Classificacao ?? "").Trim();
            var nome = (request?.Nome ?? "").Trim();
            var expressao = (request?.Expressao ?? "").Trim();
            // Company ids are trimmed, deduplicated case-insensitively and capped at 500.
            var empresasIds = (request?.EmpresasIds ?? new List<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList();
            if (empresasIds.Count == 0) return BadRequest("Selecione ao menos uma empresa.");
            // The account code is 1 to 80 Unicode letters, digits, dots, hyphens or underscores.
            if (contaId.Length < 1 || contaId.Length > 80 || !Regex.IsMatch(contaId, @"^[\p{L}\p{N}._\-]+$")) return BadRequest("Informe um código de conta calculada com letras, números, ponto, hífen ou sublinhado.");
            // The classification is optional, but when present it follows the same character rule
            // and is limited to 120 characters.
            if (classificacao.Length > 120 || (!string.IsNullOrWhiteSpace(classificacao) && !Regex.IsMatch(classificacao, @"^[\p{L}\p{N}._\-]+$"))) return BadRequest("Informe uma classificação com letras, números, ponto, hífen ou sublinhado.");
            if (nome.Length < 2 || nome.Length > 160) return BadRequest("Informe uma descrição entre 2 e 160 caracteres.");
            if (expressao.Length < 3 || expressao.Length > 20000) return BadRequest("Informe uma fórmula válida.");

            // Account references are the trimmed texts inside braces. For "{1.01} + {1.02}*2" this
            // gives ["1.01","1.02"], capped at 2000 distinct entries.
            var contas = Regex.Matches(expressao, @"\{([^{}]+)\}")
                .Cast<Match>().Select(match => match.Groups[1].Value.Trim()).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2000).ToList();
            // Each reference becomes "1" so the remaining text can be checked against digits,
            // exponent letters, the four operators, parentheses, dots and spaces. "{1.01} +
            // {1.02}*2" becomes "1 + 1*2" and passes.
            var expressaoNumerica = Regex.Replace(expressao, @"\{([^{}]+)\}", "1");
            if (contas.Count == 0 || !Regex.IsMatch(expressaoNumerica, @"^[0-9eE+\-*/().\s]+$")) return BadRequest("A fórmula deve usar contas entre chaves e apenas os operadores +, −, × e ÷.");
            // Blocks a formula that refers directly to the account it defines.
            if (contas.Contains(contaId, StringComparer.OrdinalIgnoreCase)) return BadRequest("A conta virtual não pode usar ela própria na fórmula.");

            lock (PdfAnalysisStoreLock)
            {
                // One unknown or uncoded company id rejects the whole request before anything is
                // written.
                var empresasValidas = LerEmpresasCentralContabil().Where(item => !string.IsNullOrWhiteSpace(item.CodigoExterno)).Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (empresasIds.Any(item => !empresasValidas.Contains(item))) return BadRequest("Uma das empresas selecionadas não está disponível.");
                var calculos = LerCalculosFonteDadosCentralContabil();
                // A blank CalculoId creates a new calculation; a given one edits or extends that
                // calculation.
                var calculoId = string.IsNullOrWhiteSpace(request?.CalculoId) ? "calculo-" + Guid.NewGuid().ToString("N") : request.CalculoId.Trim();
                foreach (var empresaId in empresasIds)
                {
                    // An entry matches within a company by the same calculation id or the same
                    // account code. Saving a new calculation whose code already exists in a
                    // company overwrites that entry and moves it to the new CalculoId.
                    var calculo = calculos.FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && (string.Equals(item.CalculoId, calculoId, StringComparison.OrdinalIgnoreCase) || string.Equals(item.ContaId, contaId, StringComparison.OrdinalIgnoreCase)));
                    if (calculo == null)
                    {
                        calculo = new CentralContabilCalculoFonte { EmpresaId = empresaId, CalculoId = calculoId };
                        calculos.Add(calculo);
                    }
                    // Reassigned because a match on the account code alone may carry a different
                    // calculation id.
                    calculo.CalculoId = calculoId;
                    calculo.ContaId = contaId;
                    calculo.Classificacao = classificacao;
                    calculo.Nome = nome;
                    calculo.Expressao = expressao;
                    // The same list instance is assigned to every company's entry.
                    calculo.Contas = contas;
                    calculo.EditadoPor = login;
                    calculo.DataHora = DateTime.Now;
                }
                // Saved once after all selected companies are updated.
                SalvarCalculosFonteDadosCentralContabil(calculos);
                return Ok(new { success = true, calculoId, empresas = empresasIds.Count });
            }
        }

        [HttpPost]
        public IActionResult ExcluirCalculoFonteDadosCentralContabil([FromBody] CentralContabilExcluirCalculoFonteRequest request)
        {
            var login = Session("login");
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login)) return StatusCode(403, "Sem permissão para configurar cálculos.");
            var calculoId = (request?.CalculoId ?? "").Trim();
            // Ids are a case-insensitive set with no cap, unlike the 500 limit when saving.
            var empresasIds = (request?.EmpresasIds ?? new List<string>()).Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(calculoId) || empresasIds.Count == 0) return BadRequest("Selecione o cálculo e as empresas.");
            lock (PdfAnalysisStoreLock)
            {
                var calculos = LerCalculosFonteDadosCentralContabil();
                // Only entries of the listed companies with this calculation id are removed; other
                // companies keep theirs. Zero removals still save and return success.
                var removidos = calculos.RemoveAll(item => empresasIds.Contains(item.EmpresaId) && string.Equals(item.CalculoId, calculoId, StringComparison.OrdinalIgnoreCase));
                SalvarCalculosFonteDadosCentralContabil(calculos);
                return Ok(new { success = true, removidos });
            }
        }
    }
}

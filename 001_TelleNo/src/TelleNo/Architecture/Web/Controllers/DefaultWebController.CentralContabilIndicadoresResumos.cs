/*
 * Serves the HTTP actions of an accounting module: removing and listing a company's indicator
 * settings, reading and saving an executive summary and a presentation per company and month,
 * switching a company's menu visibility, and reading the project's visual settings from SQLite.
 * Each action takes the login from the session, checks it with permission helpers, and trims its
 * inputs. Under one shared lock it then loads whole lists through the Ler… methods, looks records
 * up, edits them, and writes the full list back through the matching Salvar… method. Company and
 * indicator ids are matched ignoring case, while the year-month period is matched exactly. Menu
 * visibility depends on indicators: deleting a company's last indicator hides the company, and a
 * company with no indicators cannot be added to the menu.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers;

	
    public partial class DefaultWebController : BaseController
    {
    /// <summary>
    /// Deletes every stored indicator record for the given company and indicator pair and returns
    /// how many were removed. If the company has no indicators left afterwards, the company is also
    /// taken out of the menu.
    /// </summary>
    [HttpPost]
    public IActionResult ExcluirIndicadorFonteDadosCentralContabil([FromBody] CentralContabilIndicadorFonte request)
    {
        string login = Session("login");
        // A caller passes if either check succeeds; 403 is returned only when both fail.
        if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
        {
            return StatusCode(403, "Sem permissão para excluir indicadores.");
        }

        // A null body or null field becomes an empty string, so the check below answers 400
        // instead of throwing.
        string empresaId = (request?.EmpresaId ?? "").Trim();
        string indicadorId = (request?.IndicadorId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(empresaId) || string.IsNullOrWhiteSpace(indicadorId))
        {
            return BadRequest("Empresa e indicador são obrigatórios.");
        }

        // The read-modify-save sequence runs under the same lock used by every action here.
        // Without it, two concurrent edits could load the same list and one save would overwrite
        // the other.
        lock (PdfAnalysisStoreLock)
        {
            var empresas = LerEmpresasCentralContabil();
            var empresa = empresas.FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            var indicadores = LerIndicadoresFonteDadosCentralContabil();
            // RemoveAll also drops duplicates, so two stored records for the same pair give
            // removidos = 2.
            int removidos = indicadores.RemoveAll(item =>
                string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.IndicadorId, indicadorId, StringComparison.OrdinalIgnoreCase));

            // The file is rewritten only when something matched. The visibility check below runs
            // either way, so deleting an unknown indicator from a company with no indicators still
            // hides that company.
            if (removidos > 0)
            {
                SalvarIndicadoresFonteDadosCentralContabil(indicadores);
            }

            // A empresa só permanece no menu quando continua com indicadores configurados.
            if (!indicadores.Any(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase)))
            {
                empresa.VisivelMenu = false;
                // empresa is an element of empresas, so the changed flag reaches storage by saving
                // the whole company list.
                SalvarEmpresasCentralContabil(empresas);
            }

            return Ok(new { ok = true, removidos });
        }
    }

    /// <summary>
    /// Lists one company's indicators sorted by name, ignoring case. Users who lack configuration
    /// and operator rights may read them only if their login is among the company's UsuariosFinais.
    /// </summary>
    [HttpGet]
    public IActionResult IndicadoresFonteDadosCentralContabil(string empresaId)
    {
        string login = Session("login");
        // The company lookup comes before the permission check, so an unknown id gives 404 even to
        // a caller who would otherwise get 403.
        empresaId = (empresaId ?? "").Trim();

        lock (PdfAnalysisStoreLock)
        {
            var empresa = LerEmpresasCentralContabil()
                .FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
            {
                // A null UsuariosFinais list is treated as empty, so such a caller is refused
                // rather than causing an exception.
                var usuariosFinais = empresa.UsuariosFinais ?? new List<string>();
                if (!usuariosFinais.Contains(login, StringComparer.OrdinalIgnoreCase))
                {
                    return StatusCode(403, "Sem permissão para consultar os indicadores.");
                }
            }

            // Stored fields are projected unchanged into an anonymous object. The ordering happens
            // before the projection, on the stored Nome.
            var registros = LerIndicadoresFonteDadosCentralContabil()
                .Where(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Nome, StringComparer.OrdinalIgnoreCase)
                .Select(item => new
                {
                    empresaId = item.EmpresaId,
                    indicadorId = item.IndicadorId,
                    nome = item.Nome,
                    categoria = item.Categoria,
                    parametro = item.Parametro,
                    pendenteConfiguracao = item.PendenteConfiguracao,
                    formula = item.Formula,
                    expressao = item.Expressao,
                    contas = item.Contas,
                    editadoPor = item.EditadoPor,
                    dataHora = item.DataHora
                })
                .ToList();

            // The company is returned as id and name only, alongside the list, which may be empty.
            return Ok(new { empresa = new { id = empresa.Id, nome = empresa.Nome }, registros });
        }
    }

    /// <summary>
    /// Reads the executive summary for a company and month. Here management access also includes
    /// the user-accounts permission, which the presentation read does not accept.
    /// </summary>
    [HttpGet]
    public IActionResult ResumoIaFonteDadosCentralContabil(string empresaId, string anoMes)
    {
        string login = Session("login");
        empresaId = (empresaId ?? "").Trim();
        anoMes = (anoMes ?? "").Trim();
        // Accepts years 2000–2099 and months 01–12. For example, "2024-07" passes, while "2024-7",
        // "2024-13" and "1999-12" get 400.
        if (!Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
        {
            return BadRequest("O período informado não é válido.");
        }

        lock (PdfAnalysisStoreLock)
        {
            var empresa = LerEmpresasCentralContabil()
                .FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            bool acessoGestao = PodeConfigurarFonteDadosCentralContabil() ||
                                OperadorCentralContabil(login) ||
                                PodeGerenciarUsuariosContabeisCentralContabil();
            if (!acessoGestao)
            {
                var usuariosFinais = empresa.UsuariosFinais ?? new List<string>();
                if (!usuariosFinais.Contains(login, StringComparer.OrdinalIgnoreCase))
                {
                    return StatusCode(403, "Sem permissão para consultar o resumo executivo.");
                }
            }

            // End users also need a period record for this company and month whose Liberado is
            // anything other than false. Management access skips this check.
            if (!acessoGestao && !LerPeriodosFonteDadosCentralContabil()
                .Any(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes && item.Liberado != false))
            {
                return StatusCode(403, "Este período ainda não foi liberado para o usuário final.");
            }

            // AnoMes is compared with plain ordinal equality, so stored periods must use the same
            // "yyyy-MM" form. If duplicates exist, the first one wins.
            var registro = LerResumosIaFonteDadosCentralContabil()
                .FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);

            // A missing summary is not a 404. The client gets existe = false with empty strings
            // and false, and must check existe.
            return Ok(new
            {
                existe = registro != null,
                resultado = registro?.Resultado ?? "",
                editadoManualmente = registro?.EditadoManualmente ?? false,
                dataHora = registro != null ? registro.DataHora.ToString("dd/MM/yyyy HH:mm") : ""
            });
        }
    }

    /// <summary>
    /// Creates or replaces the single summary kept per company and month. The three management
    /// permissions are accepted, and the body must be a JSON object.
    /// </summary>
    [HttpPost]
    public IActionResult SalvarResumoIaFonteDadosCentralContabil([FromBody] CentralContabilResumoIaFonteRequest request)
    {
        string login = Session("login");
        if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login) && !PodeGerenciarUsuariosContabeisCentralContabil())
        {
            return StatusCode(403, "Sem permissão para salvar o resumo executivo.");
        }

        string empresaId = (request?.EmpresaId ?? "").Trim();
        string anoMes = (request?.AnoMes ?? "").Trim();
        string resultado = (request?.Resultado ?? "").Trim();
        if (string.IsNullOrWhiteSpace(empresaId) || !Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
        {
            return BadRequest("Empresa e período são obrigatórios.");
        }
        // The limit is 250,000 characters after trimming. The presentation action allows
        // 2,000,000.
        if (resultado.Length == 0 || resultado.Length > 250000)
        {
            return BadRequest("O resumo executivo é inválido.");
        }

        // JObject.Parse only validates; a JSON array or bare value fails too, since an object is
        // required. What gets stored is the trimmed original text, not a re-serialized copy.
        try { JObject.Parse(resultado); }
        catch { return BadRequest("O resumo executivo não possui um JSON válido."); }

        lock (PdfAnalysisStoreLock)
        {
            bool empresaExiste = LerEmpresasCentralContabil()
                .Any(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (!empresaExiste)
            {
                return NotFound("Empresa não encontrada.");
            }

            var registros = LerResumosIaFonteDadosCentralContabil();
            // Upsert: with no match, a new record is appended to the loaded list so the save below
            // includes it. With a match, every field below overwrites the old values, including
            // GeradoPor.
            var atual = registros
                .FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);
            if (atual == null)
            {
                atual = new CentralContabilResumoIaFonte { EmpresaId = empresaId, AnoMes = anoMes };
                registros.Add(atual);
            }

            atual.Resultado = resultado;
            atual.Modelo = (request?.Modelo ?? "").Trim();
            atual.EditadoManualmente = request?.EditadoManualmente ?? false;
            atual.GeradoPor = login;
            // Uses local server time. The response repeats it to the minute, so the client can
            // show it without reloading.
            atual.DataHora = DateTime.Now;
            SalvarResumosIaFonteDadosCentralContabil(registros);

            return Ok(new
            {
                ok = true,
                dataHora = atual.DataHora.ToString("dd/MM/yyyy HH:mm")
            });
        }
    }

    /// <summary>
    /// Reads the stored presentation for a company and month. Only configuration or operator rights
    /// bypass the end-user checks; the user-accounts permission does not.
    /// </summary>
    [HttpGet]
    public IActionResult ApresentacaoFonteDadosCentralContabil(string empresaId, string anoMes)
    {
        string login = Session("login");
        empresaId = (empresaId ?? "").Trim();
        anoMes = (anoMes ?? "").Trim();
        if (!Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$"))
        {
            return BadRequest("O período informado não é válido.");
        }

        lock (PdfAnalysisStoreLock)
        {
            var empresaCentral = LerEmpresasCentralContabil()
                .FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (empresaCentral == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
            {
                var usuariosFinais = empresaCentral.UsuariosFinais ?? new List<string>();
                if (!usuariosFinais.Contains(login, StringComparer.OrdinalIgnoreCase))
                {
                    return StatusCode(403, "Sem permissão para consultar a apresentação.");
                }
            }

            // Configuração e análise ficam disponíveis antes da liberação; a saída final exige o vínculo do período.
            if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
            {
                bool periodoLiberado = LerPeriodosFonteDadosCentralContabil()
                    .Any(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) &&
                                 item.AnoMes == anoMes && item.Liberado != false);
                if (!periodoLiberado)
                {
                    return StatusCode(403, "Este período ainda não foi liberado para o usuário final.");
                }
            }

            var registro = LerApresentacoesFonteDadosCentralContabil()
                .FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);

            return Ok(new
            {
                existe = registro != null,
                resultado = registro?.Resultado ?? "",
                prompt = registro?.Prompt ?? "",
                dataHora = registro?.DataHora.ToString("dd/MM/yyyy HH:mm") ?? ""
            });
        }
    }

    /// <summary>
    /// Creates or replaces the presentation for a company and month. Only configuration or operator
    /// rights may save it, and the body must be a JSON object of at most 2,000,000 characters.
    /// </summary>
    [HttpPost]
    public IActionResult SalvarApresentacaoFonteDadosCentralContabil([FromBody] CentralContabilApresentacaoFonteRequest request)
    {
        string login = Session("login");
        if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
        {
            return StatusCode(403, "Sem permissão para gerar a apresentação.");
        }

        string empresaId = (request?.EmpresaId ?? "").Trim();
        string anoMes = (request?.AnoMes ?? "").Trim();
        string resultado = (request?.Resultado ?? "").Trim();
        if (!Regex.IsMatch(anoMes, @"^20\d{2}-(0[1-9]|1[0-2])$") || string.IsNullOrWhiteSpace(empresaId))
        {
            return BadRequest("Empresa e período são obrigatórios.");
        }
        if (resultado.Length == 0 || resultado.Length > 2000000)
        {
            return BadRequest("O resultado da apresentação é inválido.");
        }

        try { JObject.Parse(resultado); }
        catch { return BadRequest("A apresentação não possui um JSON válido."); }

        lock (PdfAnalysisStoreLock)
        {
            bool empresaExiste = LerEmpresasCentralContabil()
                .Any(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (!empresaExiste)
            {
                return NotFound("Empresa não encontrada.");
            }

            var registros = LerApresentacoesFonteDadosCentralContabil();
            // Same upsert as the summary: a new record is added to the loaded list before the
            // whole list is saved.
            var atual = registros
                .FirstOrDefault(item => string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase) && item.AnoMes == anoMes);
            if (atual == null)
            {
                atual = new CentralContabilApresentacaoFonte { EmpresaId = empresaId, AnoMes = anoMes };
                registros.Add(atual);
            }

            atual.Resultado = resultado;
            // The prompt is optional; a missing prompt is stored as an empty string.
            atual.Prompt = (request?.Prompt ?? "").Trim();
            atual.GeradoPor = login;
            atual.DataHora = DateTime.Now;
            SalvarApresentacoesFonteDadosCentralContabil(registros);

            return Ok(new { ok = true, dataHora = atual.DataHora.ToString("dd/MM/yyyy HH:mm") });
        }
    }

    /// <summary>
    /// Sets the company's VisivelMenu flag from request.Adicionar. Removing is always allowed, but
    /// adding requires at least one saved indicator for the company.
    /// </summary>
    [HttpPost]
    public IActionResult DefinirEmpresaNoMenuCentralContabil([FromBody] CentralContabilEmpresaMenuRequest request)
    {
        string login = Session("login");
        if (!PodeConfigurarFonteDadosCentralContabil() && !OperadorCentralContabil(login))
        {
            return StatusCode(403, "Sem permissão para alterar o menu de Indicadores Empresariais.");
        }

        string empresaId = (request?.EmpresaId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(empresaId))
        {
            return BadRequest("Selecione uma empresa.");
        }

        lock (PdfAnalysisStoreLock)
        {
            var empresas = LerEmpresasCentralContabil();
            var empresa = empresas.FirstOrDefault(item => string.Equals(item.Id, empresaId, StringComparison.OrdinalIgnoreCase));
            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            // The indicator check applies only when adding. For example, Adicionar = true for a
            // company with no indicators returns 400 and leaves the flag unchanged.
            if (request.Adicionar && !LerIndicadoresFonteDadosCentralContabil().Any(item =>
                string.Equals(item.EmpresaId, empresaId, StringComparison.OrdinalIgnoreCase)))
            {
                return BadRequest("Crie e salve ao menos um indicador antes de adicionar a empresa ao menu.");
            }

            empresa.VisivelMenu = request.Adicionar;

            // The company list is saved even when the flag already had the requested value.
            SalvarEmpresasCentralContabil(empresas);
        }

        return Ok(new { ok = true, visivel = request.Adicionar });
    }

    /// <summary>
    /// Returns the visual settings of the session's project for the session's company, plus the
    /// company's group names. Only callers with the user-accounts permission may read them.
    /// </summary>
    [HttpGet]
    public IActionResult ConfiguracaoProjetoCentralContabil()
    {
        if (!PodeGerenciarUsuariosContabeisCentralContabil())
        {
            return StatusCode(403, "Somente o administrador pode personalizar o projeto.");
        }

        string projeto = ProjetoCentralContabil();
        string lempresa = (Session("lempresa") ?? "").Trim();
        // Both the project and the session company are needed, because they form the WHERE clause
        // of the lookup.
        if (string.IsNullOrWhiteSpace(projeto) || string.IsNullOrWhiteSpace(lempresa))
        {
            return BadRequest("Projeto não identificado.");
        }

        // Garante a existência das colunas novas antes do SELECT.
        rodascalar("ALTER TABLE aplicativos ADD COLUMN imagewidth TEXT", fconexaoap(), "sqlite");
        rodascalar("ALTER TABLE aplicativos ADD COLUMN imageheight TEXT", fconexaoap(), "sqlite");
        rodascalar("ALTER TABLE aplicativos ADD COLUMN reportbrand TEXT", fconexaoap(), "sqlite");

        // Doubles single quotes so the value stays inside the quoted SQL literal; for example,
        // O'Brien becomes O''Brien.
        string Sql(string valor) => (valor ?? "").Replace("'", "''", StringComparison.Ordinal);

        // Only the first returned row is read below, even if several rows match.
        DataTable project = ExecutaSQLDataTable(
            $"SELECT amigavel, image, imagewidth, imageheight, reportbrand, lstgrupo FROM aplicativos WHERE modulo='{Sql(projeto)}' AND empresa='{Sql(lempresa)}'",
            fconexaoap(), "sqlite", "", "", 0, null, "", false);

        if (project == null || project.Rows.Count == 0)
        {
            return NotFound("Projeto não encontrado.");
        }

        string imagem = (project.Rows[0]["image"]?.ToString() ?? "").Trim();

        DataTable groups = ExecutaSQLDataTable(
            $"SELECT nome FROM grupos WHERE empresa='{Sql(lempresa)}' ORDER BY nome",
            fconexaogr(), "sqlite", "", "", 0, null, "", false);

        // Group names are trimmed, and blank names are dropped. Names that differ only in case
        // collapse to the first one in the query's name order.
        var gruposDisponiveis = (groups == null
                ? new List<string>()
                : groups.Rows.Cast<DataRow>()
                    .Select(row => (row["nome"]?.ToString() ?? "").Trim())
                    .Where(nome => !string.IsNullOrWhiteSpace(nome))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()) ?? new List<string>();

        // These are the out targets for the two TryParse calls in the response.
        int imageWidth, imageHeight;

        return Ok(new
        {
            projeto = projeto,

            nome = (project.Rows[0]["amigavel"]?.ToString() ?? "").Trim(),

            //grupo visual atualmente selecionado do projeto
            grupo = (project.Rows[0]["lstgrupo"]?.ToString() ?? "").Trim(),

            //lista dos grupos disponíveis na empresa para a seleção do admin
            grupos = gruposDisponiveis,

            relatorioDin = (project.Rows[0]["reportbrand"]?.ToString() ?? "").Trim() is { Length: > 0 } rb
                ? rb : "MyBI",

            imagem = imagem,
            imagewidth = int.TryParse((project.Rows[0]["imagewidth"]?.ToString() ?? "").Trim(), out imageWidth) ? imageWidth : 0,
            imageheight = int.TryParse((project.Rows[0]["imageheight"]?.ToString() ?? "").Trim(), out imageHeight) ? imageHeight : 0,

            imagemUrl = string.IsNullOrWhiteSpace(imagem) ? "" : $"/images/{Uri.EscapeDataString(Path.GetFileName(imagem))}"
        });
    }
}

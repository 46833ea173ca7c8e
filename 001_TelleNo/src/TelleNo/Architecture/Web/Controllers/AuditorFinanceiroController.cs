/*
 * Runs a per-company, per-module financial auditor that compares bank statement movements with
 * movements read from an ERP database through a configured connection. An administrator picks a
 * connection and either a read-only query or a SQL Server procedure with field and parameter
 * mappings, and that choice is saved as a JSON file in the module's folder. Users upload an OFX,
 * CSV or Excel statement, which is parsed into a draft on disk and then confirmed into a batch.
 * Reconciling a batch runs the ERP source, normalizes its rows, matches them against the batch's
 * bank movements and stores the resulting cases. Cases can then be reviewed, changed in status or
 * analysed by the configured AI. All audit state lives in one dados.json file, and every
 * read-modify-write of that file happens under a static lock.
 */
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Every action is routed under "AuditorFinanceiro". Each API action checks access before it
    /// touches disk or a database. Configuration endpoints use PodeConfigurarFonteDados, and the
    /// remaining endpoints use PodeAcessarAuditor.
    /// </summary>
    [Route("AuditorFinanceiro")]
    public class AuditorFinanceiroController : BaseController
    {
        /// <summary>
        /// This is the module type that readap must return for "tipomodulo". Index,
        /// PodeConfigurarFonteDados and PodeAcessarAuditor all compare against it
        /// case-insensitively, so a module of any other type gets 403 or false.
        /// </summary>
        private const string TipoAplicativo = "AuditorFinanceiro";
        /// <summary>
        /// The limit is 20 × 1024 × 1024 = 20,971,520 bytes. It is used both as the request size
        /// limit of the preview upload and as the explicit IFormFile.Length check inside that
        /// action.
        /// </summary>
        private const long LimiteArquivoExtrato = 20 * 1024 * 1024;
        /// <summary>
        /// The lock is static, so it is shared by every request and every company in the process.
        /// It serializes reads and writes of the data-source configuration file, including the
        /// write-then-reread in SalvarConfiguracaoFonteDados.
        /// </summary>
        private static readonly object FonteDadosLock = new();
        /// <summary>
        /// This static lock guards dados.json. Methods whose names end in SemLock read or write
        /// that file directly and expect the caller to already hold this lock, so that
        /// read-modify-write sequences are not interleaved.
        /// </summary>
        private static readonly object DadosAuditoriaLock = new();
        /// <summary>
        /// These options are used for every file written to disk and for the case context sent to
        /// the AI. They set no naming policy, so properties keep their C# PascalCase names, and
        /// case-insensitive reading lets files with either casing load.
        /// </summary>
        private static readonly JsonSerializerOptions FonteDadosJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        // O JsonResult deste projeto usa PascalCase por padrão. A API do auditor precisa manter
        // o mesmo contrato JSON já publicado e consumido pelo frontend.
        private static readonly JsonSerializerOptions AuditorApiJsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Every API response goes through this method, so object properties come out camelCase.
        /// Dictionary keys are kept as they are, which means the column names returned by
        /// TestarFonteDados rows and the mapping keys reach the frontend exactly as stored.
        /// </summary>
        private JsonResult AuditorJson(object value)
        {
            return new JsonResult(value, AuditorApiJsonOptions);
        }
        /// <summary>
        /// The company is read from the context manager first, then from the session, then falls
        /// back to an empty string. The result is never null, which is why callers can call Trim on
        /// it directly.
        /// </summary>
        private string EmpresaAtual => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? string.Empty;
        /// <summary>
        /// A non-blank "modulo" query parameter wins over the value stored in context. Unlike
        /// Index, this getter never writes the value back to context, so an API call can target a
        /// module without changing the session state.
        /// </summary>
        private string ModuloAtual
        {
            get
            {
                var modulo = Request.Query["modulo"].ToString().Trim();
                return string.IsNullOrWhiteSpace(modulo)
                    ? ((ContextManager.GetValue("modulo") ?? string.Empty).Trim())
                    : modulo;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: a missing login goes to logout, a missing module goes
        /// to the application list, and a module of another type gets 403. Only after all three
        /// does the method set the context, headers and view data.
        /// </summary>
        [HttpGet("")]
        public IActionResult Index()
        {
            var login = ContextManager.GetValue("login") ?? Session("login") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(login))
                return RedirectToAction("modulos_sair", "modulos_sair");

            // A module given in the query string is stored in context here, so later API calls
            // without "modulo" in their query still resolve the same module through ModuloAtual.
            var modulo = Request.Query["modulo"].ToString().Trim();
            if (!string.IsNullOrWhiteSpace(modulo))
                ContextManager.SetValue("modulo", modulo);
            else
                modulo = ContextManager.GetValue("modulo") ?? string.Empty;

            if (string.IsNullOrWhiteSpace(modulo))
                return RedirectToAction("ViewAplicativos", "ViewAplicativos", new { ctx = ContextManager.GetCurrentCtx() });

            var empresa = ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? string.Empty;
            // The module type is looked up for this module and company pair. Any mismatch with
            // TipoAplicativo ends the request with Forbid before any view data is prepared.
            var tipoModulo = readap("tipomodulo", modulo, empresa).Trim();
            if (!string.Equals(tipoModulo, TipoAplicativo, StringComparison.OrdinalIgnoreCase))
                return Forbid();

            // The ctx from the context manager is preferred over the query value. When present, it
            // is echoed in three places: ViewBag for the view, HttpContext.Items for the rest of
            // the request, and the X-Ctx response header.
            var ctx = ContextManager.GetCurrentCtx() ?? Request.Query["ctx"].ToString();
            if (!string.IsNullOrWhiteSpace(ctx))
            {
                ViewBag.ctx = ctx;
                HttpContext.Items["ctx"] = ctx;
                Response.Headers["X-Ctx"] = ctx;
            }

            Response.Headers.CacheControl = "no-store";
            ContextManager.SetValue("pagina", "auditor-financeiro");
            ContextManager.SetValue("dashboardid", string.Empty);

            // The friendly name falls back to the module code when readap returns blank, so the
            // view always has some title to show.
            var amigavel = readap("amigavel", modulo, empresa).Trim();
            ViewBag.Modulo = modulo;
            ViewBag.Empresa = empresa;
            ViewBag.Usuario = login;
            ViewBag.NomeAmigavel = string.IsNullOrWhiteSpace(amigavel) ? modulo : amigavel;
            ViewBag.Menu = ContextManager.GetValue("menu");
            ViewBag.Retorno = ContextManager.GetValue("retorno");
            // With modo=cliente the page renders as a non-admin would see it, even for an
            // administrator. The configuration endpoints still check PodeConfigurarFonteDados on
            // their own, so this flag only affects the view.
            var modoPreview = string.Equals(Request.Query["modo"].ToString(), "cliente", StringComparison.OrdinalIgnoreCase);
            ViewBag.IsAdmin = !modoPreview && PodeConfigurarFonteDados();
            return View();
        }

        /// <summary>
        /// The response combines the saved configuration, the company's connections and the
        /// supported ERP ids. The configuration is an empty object when the file is missing or
        /// cannot be parsed. Connections expose only name, type and user.
        /// </summary>
        [HttpGet("api/fonte-dados")]
        public IActionResult ConfiguracaoFonteDados()
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode configurar a fonte de dados.");
            var configuracao = LerConfiguracaoFonteDados();
            var conexoes = ConexoesDisponiveis();
            return AuditorJson(new
            {
                contexto = new { empresa = EmpresaAtual.Trim(), projeto = ModuloAtual.Trim() },
                configuracao,
                conexoes = conexoes.Select(item => new { nome = item.Nome, tipo = item.Tipo, usuario = item.Usuario }),
                erpsSuportados = new[]
                {
                    new { id = "protheus", nome = "TOTVS Protheus" },
                    new { id = "alterdata", nome = "Alterdata" },
                    new { id = "outros", nome = "Outros" }
                },
                camposObrigatorios = AuditorFinanceiroFonteDadosConfiguracao.CamposObrigatorios
            });
        }

        /// <summary>
        /// Input is normalized first (trimmed, ERP and mode lowercased, mappings cleaned) and
        /// validated afterwards. The file is written only when every check passes, and it is then
        /// read back to confirm what was stored.
        /// </summary>
        [HttpPost("api/fonte-dados")]
        public IActionResult SalvarConfiguracaoFonteDados([FromBody] AuditorFinanceiroFonteDadosConfiguracao request)
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode configurar a fonte de dados.");
            if (request == null) return BadRequest("Configuração inválida.");

            request.Conexao = (request.Conexao ?? string.Empty).Trim();
            request.UsuarioConexao = (request.UsuarioConexao ?? string.Empty).Trim();
            request.Erp = (request.Erp ?? string.Empty).Trim().ToLowerInvariant();
            request.Query = (request.Query ?? string.Empty).Trim();
            // A missing Origem becomes an empty object and a missing Modo becomes "query". This
            // lets every later check dereference request.Origem without null tests.
            request.Origem ??= new AuditorFinanceiroFonteConsultaConfiguracao();
            request.Origem.Modo = (request.Origem.Modo ?? "query").Trim().ToLowerInvariant();
            request.Origem.Procedure = (request.Origem.Procedure ?? string.Empty).Trim();
            // Blank keys are dropped and keys and values are trimmed. Two keys that become equal
            // after trimming and case folding make ToDictionary throw, and that exception is not
            // caught in this action.
            request.Origem.Campos = NormalizarDicionario(request.Origem.Campos);
            request.Origem.Parametros = NormalizarDicionario(request.Origem.Parametros);
            if (string.IsNullOrWhiteSpace(request.Conexao)) return BadRequest("Selecione uma conexão.");
            if (request.Erp is not ("alterdata" or "protheus" or "outros")) return BadRequest("Selecione um ERP válido.");
            if (request.Origem.Modo is not ("query" or "procedure")) return BadRequest("Selecione query ou procedure.");
            if (request.Origem.Modo == "query" && string.IsNullOrWhiteSpace(request.Query))
                return BadRequest("Informe a query dos movimentos financeiros.");
            if (request.Origem.Modo == "procedure" && string.IsNullOrWhiteSpace(request.Origem.Procedure))
                return BadRequest("Selecione uma procedure.");
            // The length limit is checked in both modes. In procedure mode the query text is not
            // required but is still saved when present.
            if (request.Query.Length > 500000) return BadRequest("A consulta deve ter no máximo 500 mil caracteres.");
            // The connection must match both name and user among this company's connections. When
            // nothing matches, the default tuple has a null Nome, which is what the blank check
            // below detects.
            var conexao = LocalizarConexao(request.Conexao, request.UsuarioConexao);
            if (string.IsNullOrWhiteSpace(conexao.Nome)) return BadRequest("A conexão selecionada não está disponível para esta empresa.");
            if (request.Origem.Modo == "procedure" && !string.Equals(conexao.Tipo, "sql", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A execução por procedure está disponível para conexões SQL Server.");
            // A mapped field is a key whose value (the source column name) is not blank. For
            // example, {"VALOR":"VL_TITULO","DOCUMENTO":""} counts only VALOR as mapped.
            var camposMapeados = request.Origem.Campos
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .Select(item => item.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each required entry whose Alias is not among the mapped keys contributes its Nome to
            // the error message. This rule is enforced only in procedure mode; query mode relies
            // on the query's own aliases, which NormalizarMovimentosErp checks when reconciling.
            var camposAusentes = AuditorFinanceiroFonteDadosConfiguracao.CamposObrigatorios
                .Where(item => !camposMapeados.Contains(item.Alias))
                .Select(item => item.Nome)
                .ToList();
            if (request.Origem.Modo == "procedure" && camposAusentes.Count > 0)
                return BadRequest($"Mapeie os campos obrigatórios: {string.Join(", ", camposAusentes)}.");

            // The write and the reread both happen under the same lock, so another save cannot
            // replace the file between them and make the confirmation compare against someone
            // else's data.
            lock (FonteDadosLock)
            {
                PersistirConfiguracaoFonteDados(request);
                var conteudoLido = System.IO.File.ReadAllText(CaminhoConfiguracaoFonteDados());
                var releitura = JsonSerializer.Deserialize<AuditorFinanceiroFonteDadosConfiguracao>(
                    conteudoLido,
                    FonteDadosJsonOptions);
                // Only connection, connection user and mode are compared with what was sent. A
                // mismatch or an unreadable file yields 500 even though the file has already been
                // replaced.
                if (releitura == null || !string.Equals(releitura.Conexao, request.Conexao, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(releitura.UsuarioConexao, request.UsuarioConexao, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(releitura.Origem?.Modo, request.Origem.Modo, StringComparison.OrdinalIgnoreCase))
                    return StatusCode(500, "A fonte foi gravada, mas o próprio arquivo do projeto não pôde ser confirmado.");
                return AuditorJson(new { ok = true, contexto = new { empresa = EmpresaAtual.Trim(), projeto = ModuloAtual.Trim() }, configuracao = releitura });
            }
        }

        /// <summary>
        /// The action lists non-system procedures as bracket-quoted schema.name strings, sorted by
        /// schema and name, with a timeout value of 15. The list is capped at 2000 entries. Only
        /// connections of type "sql" are accepted.
        /// </summary>
        [HttpGet("api/procedures")]
        public IActionResult Procedures(string conexao, string usuarioConexao = "")
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode consultar procedures.");
            var selecionada = LocalizarConexao(conexao, usuarioConexao);
            if (string.IsNullOrWhiteSpace(selecionada.Nome)) return BadRequest("Selecione uma conexão cadastrada.");
            if (!string.Equals(selecionada.Tipo, "sql", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A seleção assistida de procedures está disponível para conexões SQL Server.");

            try
            {
                const string comando = @"SELECT QUOTENAME(SCHEMA_NAME(schema_id)) + '.' + QUOTENAME(name) AS PROCEDURE_NAME
FROM sys.procedures
WHERE is_ms_shipped = 0
ORDER BY SCHEMA_NAME(schema_id), name";
                // Any failure of the query is logged with the connection name and reported as a
                // generic 400, without the database message.
                var tabela = ExecutarConsulta(selecionada, comando, 15);
                var itens = tabela.Rows.Cast<DataRow>()
                    .Select(row => (row["PROCEDURE_NAME"]?.ToString() ?? string.Empty).Trim())
                    .Where(nome => !string.IsNullOrWhiteSpace(nome))
                    .Take(2000)
                    .ToList();
                return AuditorJson(new { procedures = itens });
            }
            catch (Exception ex)
            {
                grava_log("Auditor Financeiro - listar procedures", ex.Message, selecionada.Nome, 0);
                return BadRequest("Não foi possível listar as procedures dessa conexão.");
            }
        }

        /// <summary>
        /// The action reads two things through catalog functions: the column names and types of the
        /// procedure's first result set, and its declared parameters. The frontend uses both to
        /// build the field and parameter mappings that SalvarConfiguracaoFonteDados stores.
        /// </summary>
        [HttpGet("api/procedure-fields")]
        public IActionResult CamposProcedure(string conexao, string usuarioConexao, string procedure)
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode consultar procedures.");
            var selecionada = LocalizarConexao(conexao, usuarioConexao);
            if (string.IsNullOrWhiteSpace(selecionada.Nome)) return BadRequest("Selecione uma conexão cadastrada.");
            if (!string.Equals(selecionada.Tipo, "sql", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A leitura assistida dos campos está disponível para conexões SQL Server.");

            var nomeProcedure = (procedure ?? string.Empty).Trim();
            // The name must be one part, or two parts separated by a dot. Each part is either a
            // bracketed name or an identifier starting with a letter or underscore, so
            // "[dbo].[spMovimentos]" and "dbo.spMovimentos" pass while three-part names fail.
            // MontarComandoFinanceiro applies the same pattern.
            if (!Regex.IsMatch(nomeProcedure, @"^(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*)(?:\.(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*))?$"))
                return BadRequest("Selecione uma procedure válida.");

            // Single quotes are doubled because the name is embedded inside the N'...' literal
            // passed to OBJECT_ID in both queries below.
            var nomeLiteral = nomeProcedure.Replace("'", "''", StringComparison.Ordinal);
            try
            {
                // The query keeps only visible columns that describe without error and have a
                // name, in their result-set order. A procedure whose first result set cannot be
                // described returns no field rows instead of failing.
                var comandoCampos = @"SELECT name AS FIELD_NAME, system_type_name AS FIELD_TYPE
FROM sys.dm_exec_describe_first_result_set_for_object(OBJECT_ID(N'" + nomeLiteral + @"'), 0)
WHERE is_hidden = 0 AND error_number IS NULL AND name IS NOT NULL
ORDER BY column_ordinal";
                var tabelaCampos = ExecutarConsulta(selecionada, comandoCampos, 15);
                // parameter_id > 0 skips the row with id 0, which sys.parameters uses for a return
                // value. The order follows the parameter declaration order.
                var comandoParametros = @"SELECT name AS PARAMETER_NAME, TYPE_NAME(user_type_id) AS PARAMETER_TYPE
FROM sys.parameters
WHERE object_id = OBJECT_ID(N'" + nomeLiteral + @"') AND parameter_id > 0
ORDER BY parameter_id";
                var tabelaParametros = ExecutarConsulta(selecionada, comandoParametros, 15);
                return AuditorJson(new
                {
                    campos = tabelaCampos.Rows.Cast<DataRow>()
                        .Select(row => new
                        {
                            nome = (row["FIELD_NAME"]?.ToString() ?? string.Empty).Trim(),
                            tipo = (row["FIELD_TYPE"]?.ToString() ?? string.Empty).Trim()
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.nome)),
                    parametros = tabelaParametros.Rows.Cast<DataRow>()
                        .Select(row => new
                        {
                            nome = (row["PARAMETER_NAME"]?.ToString() ?? string.Empty).Trim(),
                            tipo = (row["PARAMETER_TYPE"]?.ToString() ?? string.Empty).Trim()
                        })
                        .Where(item => !string.IsNullOrWhiteSpace(item.nome))
                });
            }
            catch (Exception ex)
            {
                grava_log("Auditor Financeiro - campos procedure", ex.Message, nomeProcedure, 0);
                return BadRequest("Não foi possível identificar os campos retornados pela procedure.");
            }
        }
        /// <summary>
        /// A template query is returned only for the ERP id "protheus"; any other ERP gets an empty
        /// query. The template text depends on whether the connection type is "sql".
        /// </summary>
        [HttpGet("api/sugestao-query")]
        public IActionResult SugestaoQuery(string conexao, string usuarioConexao = "", string erp = "protheus")
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode obter sugestões.");
            var selecionada = LocalizarConexao(conexao, usuarioConexao);
            if (string.IsNullOrWhiteSpace(selecionada.Nome)) return BadRequest("Selecione uma conexão cadastrada.");
            if (!string.Equals(erp, "protheus", StringComparison.OrdinalIgnoreCase))
                return AuditorJson(new { query = string.Empty, tipoConexao = selecionada.Tipo });
            return AuditorJson(new { query = QueryProtheus(selecionada.Tipo), tipoConexao = selecionada.Tipo });
        }

        /// <summary>
        /// Only query mode can be tested here; procedure mode is rejected with an explanation. The
        /// query must pass EhConsultaSomenteLeitura and runs in full with a timeout value of 30,
        /// although only the first 20 rows are returned.
        /// </summary>
        [HttpPost("api/testar-fonte-dados")]
        public IActionResult TestarFonteDados([FromBody] AuditorFinanceiroFonteDadosConfiguracao request)
        {
            if (!PodeConfigurarFonteDados()) return StatusCode(403, "Somente o administrador pode testar a fonte de dados.");
            if (request == null) return BadRequest("Configuração inválida.");
            var conexao = LocalizarConexao(request.Conexao, request.UsuarioConexao);
            if (string.IsNullOrWhiteSpace(conexao.Nome)) return BadRequest("Selecione uma conexão cadastrada.");
            if (string.Equals(request.Origem?.Modo, "procedure", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A procedure é validada pelos metadados e executada com os parâmetros informados ao iniciar a conciliação.");
            var query = (request.Query ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(query)) return BadRequest("Informe a query que será testada.");
            if (!EhConsultaSomenteLeitura(query))
                return BadRequest("O teste aceita somente consultas de leitura (SELECT ou WITH).");

            try
            {
                var tabela = ExecutarConsulta(conexao, query, 30);
                var colunas = tabela.Columns.Cast<DataColumn>().Select(coluna => coluna.ColumnName).ToList();
                // Each row becomes a dictionary keyed by column name, with DBNull turned into null
                // so the value serializes as JSON null.
                var linhas = tabela.Rows.Cast<DataRow>()
                    .Take(20)
                    .Select(row => colunas.ToDictionary(
                        coluna => coluna,
                        coluna => row[coluna] == DBNull.Value ? null : row[coluna]))
                    .ToList();
                // truncado is true when the query returned more rows than the 20 shown. For
                // example, 57 rows gives linhasExibidas 20 and truncado true.
                return AuditorJson(new { colunas, linhas, linhasExibidas = linhas.Count, truncado = tabela.Rows.Count > linhas.Count });
            }
            catch (Exception ex)
            {
                grava_log("Auditor Financeiro - testar fonte", ex.Message, conexao.Nome, 0);
                // Unlike the procedure endpoints, the exception message is included in the 400
                // response, so the administrator can see database errors while testing.
                return BadRequest($"A consulta não pôde ser executada: {ex.Message}");
            }
        }

        /// <summary>
        /// Configuration rights require one of two session values: "adm" equal to "sim", or a login
        /// of "master". The company and module must resolve and the module must be of this
        /// application's type. The login here is read only from the session, unlike
        /// PodeAcessarAuditor, which checks the context manager first.
        /// </summary>
        private bool PodeConfigurarFonteDados()
        {
            var login = Session("login") ?? string.Empty;
            var admin = string.Equals((Session("adm") ?? string.Empty).Trim(), "sim", StringComparison.OrdinalIgnoreCase)
                || string.Equals(login.Trim(), "master", StringComparison.OrdinalIgnoreCase);
            if (!admin || string.IsNullOrWhiteSpace(EmpresaAtual) || string.IsNullOrWhiteSpace(ModuloAtual))
                return false;

            var empresa = EmpresaAtual;
            var tipoModulo = readap("tipomodulo", ModuloAtual, empresa).Trim();
            return string.Equals(tipoModulo, TipoAplicativo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Path.GetFileName keeps only the last path segment, so a company of "a/b" becomes "b".
        /// The file is placed at
        /// mpathr()/company/intranet/module/auditor-financeiro-fonte-dados.json. A blank company or
        /// module throws instead of building a shared path.
        /// </summary>
        private string CaminhoConfiguracaoFonteDados()
        {
            var empresa = System.IO.Path.GetFileName((EmpresaAtual ?? string.Empty).Trim());
            var projeto = System.IO.Path.GetFileName((ModuloAtual ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(projeto))
                throw new InvalidOperationException("Empresa ou projeto não identificado.");
            return System.IO.Path.Combine(mpathr(), empresa, "intranet", projeto, "auditor-financeiro-fonte-dados.json");
        }

        /// <summary>
        /// The method returns an empty configuration both when the file is missing and when it
        /// fails to parse. Callers cannot tell these cases apart; Painel and ExecutarConciliacao
        /// treat a blank Conexao as "not configured".
        /// </summary>
        private AuditorFinanceiroFonteDadosConfiguracao LerConfiguracaoFonteDados()
        {
            lock (FonteDadosLock)
            {
                var caminho = CaminhoConfiguracaoFonteDados();
                if (!System.IO.File.Exists(caminho)) return new AuditorFinanceiroFonteDadosConfiguracao();
                try
                {
                    return JsonSerializer.Deserialize<AuditorFinanceiroFonteDadosConfiguracao>(System.IO.File.ReadAllText(caminho), FonteDadosJsonOptions) ?? new AuditorFinanceiroFonteDadosConfiguracao();
                }
                catch
                {
                    return new AuditorFinanceiroFonteDadosConfiguracao();
                }
            }
        }

        /// <summary>
        /// The JSON is written to a ".tmp" sibling and then moved over the target with overwrite,
        /// so a reader sees either the previous complete file or the new one. Callers hold
        /// FonteDadosLock.
        /// </summary>
        private void PersistirConfiguracaoFonteDados(AuditorFinanceiroFonteDadosConfiguracao configuracao)
        {
            var caminho = CaminhoConfiguracaoFonteDados();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(caminho)!);
            var temporario = caminho + ".tmp";
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(configuracao, FonteDadosJsonOptions));
            System.IO.File.Move(temporario, caminho, true);
        }

        /// <summary>
        /// Every call opens the SQLite database from fconexaocon() and reads this company's
        /// connections, skipping blank names. Rows are sorted by lowercase name, user and type.
        /// Grouping by name and user then keeps the first row, so for the same name and user with
        /// types "oracle" and "sql", "oracle" is the one kept.
        /// </summary>
        private List<(string Nome, string Tipo, string Usuario)> ConexoesDisponiveis()
        {
            var conexoes = new List<(string Nome, string Tipo, string Usuario)>();
            using var conexaoCon = new SQLiteConnection(fconexaocon());
            conexaoCon.Open();
            using var command = conexaoCon.CreateCommand();
            command.CommandText = @"SELECT nome, tipo, coalesce(usuario, '') AS usuario
                                FROM conexoes WHERE empresa=@empresa
                                ORDER BY lower(nome), lower(usuario), lower(tipo)";
            command.Parameters.AddWithValue("@empresa", EmpresaAtual.Trim());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var nome = (reader["nome"]?.ToString() ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(nome))
                    conexoes.Add((nome, (reader["tipo"]?.ToString() ?? string.Empty).Trim(), (reader["usuario"]?.ToString() ?? string.Empty).Trim()));
            }
            // Nomes duplicados podem existir em bancos de tipos diferentes. O tipo e o usuário são
            // sempre exibidos, porque o nome sozinho não identifica qual credencial será usada.
            return conexoes
                .GroupBy(item => item.Nome + "\n" + item.Usuario, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Every call reloads the connection list from SQLite. Name and user are matched trimmed
        /// and case-insensitively. When no connection matches, the result is default(tuple), whose
        /// Nome is null.
        /// </summary>
        private (string Nome, string Tipo, string Usuario) LocalizarConexao(string nome, string usuario)
        {
            return ConexoesDisponiveis()
                .FirstOrDefault(item => string.Equals(item.Nome, (nome ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Usuario, (usuario ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Query execution is delegated to MyBI_AIController (the FenraVel_AIController of older builds), with the current ControllerContext
        /// attached so it sees the same request and session.
        /// </summary>
        private DataTable ExecutarConsulta((string Nome, string Tipo, string Usuario) conexao, string query, int timeout)
        {
            // A separate agent controller is created with the current ControllerContext and runs
            // the query. It receives the connection name, connection user, trimmed company and the
            // caller's timeout value, and its DataTable is returned unchanged.
            var agent = new MyBI_AIController(null) { ControllerContext = ControllerContext };
            return agent.ExecutarQueryFonteAgente(conexao.Nome, query, EmpresaAtual.Trim(), timeout, conexao.Usuario);
        }

        /// <summary>
        /// A null dictionary becomes an empty one. Entries with blank keys are removed, and keys
        /// and values are trimmed into a case-insensitive dictionary. Keys that collide after
        /// trimming make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> NormalizarDicionario(Dictionary<string, string> origem)
        {
            return (origem ?? new Dictionary<string, string>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Key))
                .ToDictionary(item => item.Key.Trim(), item => (item.Value ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The check removes block and line comments, requires the text to start with SELECT or
        /// WITH, and then rejects any whole-word write verb found anywhere. For example, "SELECT *
        /// FROM t -- delete" passes because the comment is removed. A column named "exec", or a
        /// literal containing "delete", is rejected. "updated_at" is accepted because \b does not
        /// split inside it.
        /// </summary>
        private static bool EhConsultaSomenteLeitura(string query)
        {
            // Este teste valida a consulta da fonte, não a procedure escolhida pelo usuário.
            var semComentarios = Regex.Replace(query ?? string.Empty, @"/\*.*?\*/|--[^\r\n]*",
                " ", RegexOptions.Singleline).TrimStart();
            // The pattern is matched against the comment-stripped text after TrimStart, so leading
            // blanks and comments before SELECT are allowed.
            const string padrao = @"^(select|with)\b";
            if (!Regex.IsMatch(semComentarios, padrao, RegexOptions.IgnoreCase)) return false;
            // A sondagem procura por verbo de escrita em qualquer posição fora de comentário.
            if (Regex.IsMatch(semComentarios, @"\b(insert|update|delete|drop|alter|create|truncate|merge|execute|exec)\b", RegexOptions.IgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// For connections that are not SQL Server, a generic template with the aliases that
        /// NormalizarMovimentosErp expects is returned. For "sql", a union of receivables and
        /// payables is returned, in which each row gets a literal TIPO_MOVIMENTO. "PAGAR" later
        /// makes ValorBancarioEsperado negative, and "RECEBER" keeps it positive.
        /// </summary>
        private static string QueryProtheus(string tipoConexao)
        {
            if (!string.Equals((tipoConexao ?? string.Empty).Trim(), "sql", StringComparison.OrdinalIgnoreCase))
                return @"-- Ajuste nomes físicos, filial e tratamento de datas ao dialeto da conexão.
SELECT EMPRESA_ID, DOCUMENTO, TIPO_MOVIMENTO, DATA_EMISSAO, DATA_VENCIMENTO, DATA_BAIXA, VALOR, CONTA_ID, PESSOA_ID, PESSOA, STATUS, HISTORICO
FROM MOVIMENTOS_FINANCEIROS";
            // Sugestão editável: E1 + E2 normalizados para o formato único do Auditor Financeiro.
            return @"SELECT
    E1_FILIAL AS EMPRESA_ID,
    LTRIM(RTRIM(E1_PREFIXO)) + LTRIM(RTRIM(E1_NUM)) + LTRIM(RTRIM(E1_PARCELA)) AS DOCUMENTO,
    'RECEBER' AS TIPO_MOVIMENTO,
    E1_EMISSAO AS DATA_EMISSAO,
    E1_VENCTO AS DATA_VENCIMENTO,
    NULLIF(E1_BAIXA, '') AS DATA_BAIXA,
    E1_VALOR AS VALOR,
    E1_CONTA AS CONTA_ID,
    E1_CLIENTE AS PESSOA_ID,
    E1_NOMCLI AS PESSOA,
    CASE WHEN E1_SALDO = 0 THEN 'BAIXADO' ELSE 'ABERTO' END AS STATUS,
    E1_HIST AS HISTORICO
FROM SE1010
WHERE D_E_L_E_T_ <> '*'
UNION ALL
SELECT
    E2_FILIAL, LTRIM(RTRIM(E2_PREFIXO)) + LTRIM(RTRIM(E2_NUM)) + LTRIM(RTRIM(E2_PARCELA)),
    'PAGAR', E2_EMISSAO, E2_VENCTO, NULLIF(E2_BAIXA, ''), E2_VALOR, E2_CONTAD, E2_FORNECE,
    E2_NOMFOR, CASE WHEN E2_SALDO = 0 THEN 'BAIXADO' ELSE 'ABERTO' END, E2_HIST
FROM SE2010
WHERE D_E_L_E_T_ <> '*'";
        }


        /// <summary>
        /// Batches are listed newest first with per-status totals, but the totals are counted only
        /// after the batch has been reconciled; before that they are all 0. For cases with 5
        /// conciliado, 2 investigar, 1 sem_registro, 1 em_revisao and 1 resolvido, the totals are 5
        /// reconciled, 3 to investigate, 1 in review and 4 pending.
        /// </summary>
        [HttpGet("api/painel")]
        public IActionResult Painel()
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            var dados = LerDadosAuditoria();
            var casos = dados.Casos;
            // The configuration file is read under its own lock, separately from dados.json; only
            // a non-blank connection counts as configured.
            var fonteConfigurada = !string.IsNullOrWhiteSpace(LerConfiguracaoFonteDados().Conexao);
            var lotes = dados.Lotes
                .OrderByDescending(item => item.ImportadoEm)
                .Select(lote =>
                {
                    var casosDoLote = casos.Where(item => item.LoteId == lote.Id).ToList();
                    var conciliado = lote.ConciliadoEm.HasValue;
                    return new
                    {
                        lote.Id,
                        lote.Arquivo,
                        lote.Banco,
                        lote.Conta,
                        lote.DataInicial,
                        lote.DataFinal,
                        lote.ImportadoEm,
                        lote.Quantidade,
                        lote.ConciliadoEm,
                        totalConciliados = conciliado ? casosDoLote.Count(item => item.Status == "conciliado") : 0,
                        totalInvestigar = conciliado ? casosDoLote.Count(item => item.Status is "investigar" or "sem_registro") : 0,
                        totalEmRevisao = conciliado ? casosDoLote.Count(item => item.Status == "em_revisao") : 0,
                        totalPendentes = conciliado ? casosDoLote.Count(item => item.Status is not "conciliado" and not "resolvido") : 0,
                        conciliado
                    };
                })
                .ToList();
            return AuditorJson(new { fonteConfigurada, lotes });
        }

        /// <summary>
        /// The action returns every confirmed batch, newest first, from a snapshot read under the
        /// data lock.
        /// </summary>
        [HttpGet("api/extratos")]
        public IActionResult Extratos()
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            return AuditorJson(LerDadosAuditoria().Lotes.OrderByDescending(item => item.ImportadoEm));
        }

        /// <summary>
        /// Parsing happens once, here. The uploaded file and the parsed movements are stored in a
        /// draft folder, and only a summary and sample go back to the browser. ConfirmarExtrato
        /// later turns that draft into a batch.
        /// </summary>
        [HttpPost("api/extratos/previsualizar")]
        [RequestSizeLimit(LimiteArquivoExtrato)]
        public async Task<IActionResult> PrevisualizarExtrato(
            [FromForm] IFormFile arquivo,
            [FromForm] string banco,
            [FromForm] string conta,
            [FromForm] DateTime? dataInicial,
            [FromForm] DateTime? dataFinal)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);

            if (arquivo == null || arquivo.Length == 0) return BadRequest("Selecione um arquivo de extrato.");
            if (arquivo.Length > LimiteArquivoExtrato) return BadRequest("O arquivo deve ter no máximo 20 MB.");
            // The period is compared by date only. The start and end dates are both optional, and
            // each one, when present, filters the movements below.
            if (dataInicial.HasValue && dataFinal.HasValue && dataInicial.Value.Date > dataFinal.Value.Date)
                return BadRequest("O período inicial não pode ser posterior ao período final.");
            // The format is chosen only from the lowercased file name extension; the content is
            // not inspected before the matching reader runs.
            var extensao = Path.GetExtension(arquivo.FileName).ToLowerInvariant();
            if (extensao is not (".ofx" or ".csv" or ".xls" or ".xlsx"))
                return BadRequest("Formato não suportado. Use OFX, CSV, XLS ou XLSX.");

            // Acumula todos os movimentos antes de salvar; a confirmação grava o lote sem repetir o parsing
            var rascunhoId = Guid.NewGuid().ToString("N");
            var pastaRascunho = Path.Combine(PastaDadosAuditoria(), "rascunhos", rascunhoId);
            Directory.CreateDirectory(pastaRascunho);
            // Only the last segment of the client's file name is kept. A name that reduces to
            // blank becomes "extrato" followed by the extension.
            var nomeSeguro = Path.GetFileName(arquivo.FileName);
            if (string.IsNullOrWhiteSpace(nomeSeguro)) nomeSeguro = "extrato" + extensao;
            var caminhoArquivo = Path.Combine(pastaRascunho, nomeSeguro);

            try
            {
                await using (var destino = System.IO.File.Create(caminhoArquivo))
                    await arquivo.CopyToAsync(destino);

                // The hash covers the raw file bytes and is compared only with confirmed batches.
                // Two drafts of the same file can coexist here, and ConfirmarExtrato checks the
                // hash again under the lock.
                var hash = await CalcularSha256(caminhoArquivo);
                var duplicado = LerDadosAuditoria().Lotes.FirstOrDefault(item => string.Equals(item.HashSha256, hash, StringComparison.OrdinalIgnoreCase));
                if (duplicado != null)
                {
                    Directory.Delete(pastaRascunho, true);
                    // The message shows the import time of the earlier batch and the first 8
                    // characters of its id. The draft folder has already been deleted at this
                    // point.
                    return Conflict($"Este arquivo já foi importado em {duplicado.ImportadoEm:dd/MM/yyyy HH:mm} (lote {duplicado.Id[..8]}).");
                }

                var bancoNomeador = (banco ?? string.Empty).Trim();
                var contaNomeador = (conta ?? string.Empty).Trim();
                // The OFX bank and account fill only the fields the user left blank. When the
                // account came from the file, LerOfx's account check compares the file with itself
                // and passes.
                if (extensao == ".ofx")
                {
                    var detectados = DetectarMetadadosOfx(caminhoArquivo);
                    if (string.IsNullOrWhiteSpace(bancoNomeador)) bancoNomeador = detectados.Banco;
                    if (string.IsNullOrWhiteSpace(contaNomeador)) contaNomeador = detectados.Conta;
                }

                var movimentos = LerMovimentosExtrato(caminhoArquivo, extensao, contaNomeador);
                // The filters are inclusive on both ends and compare dates only, so a movement
                // late on the final day is kept.
                if (dataInicial.HasValue) movimentos = movimentos.Where(item => item.Data.Date >= dataInicial.Value.Date).ToList();
                if (dataFinal.HasValue) movimentos = movimentos.Where(item => item.Data.Date <= dataFinal.Value.Date).ToList();
                if (movimentos.Count == 0) throw new InvalidOperationException("Nenhum movimento válido foi encontrado no período informado.");
                // The 100,000 limit applies after the period filter, so a larger file whose chosen
                // period has fewer movements is accepted.
                if (movimentos.Count > 100000) throw new InvalidOperationException("O arquivo excede o limite de 100 mil movimentos.");

                // Persiste o rascunho no disco e retorna apenas o metadata — sem enviar todos os movimentos ao frontend.
                var rascunho = new AuditorFinanceiroRascunho
                {
                    Id = rascunhoId,
                    Arquivo = nomeSeguro,
                    CaminhoArquivo = caminhoArquivo,
                    Banco = bancoNomeador,
                    Conta = contaNomeador,
                    DataInicial = dataInicial?.Date,
                    DataFinal = dataFinal?.Date,
                    HashSha256 = hash,
                    CriadoEm = DateTimeOffset.Now,
                    Movimentos = movimentos
                };
                // The draft stores the absolute path of the uploaded file, the hash and every
                // movement. Movements have no Id or LoteId yet; those are assigned when the draft
                // is confirmed.
                PersistirJson(Path.Combine(pastaRascunho, "rascunho.json"), rascunho);

                // "entradas" sums the positive values and "saias" sums the negative values. For
                // movements of +100, -30 and -20 these are 100 and -50. Min and Max are safe
                // because an empty list was rejected above.
                return AuditorJson(new
                {
                    previewId = rascunho.Id,
                    arquivo = rascunho.Arquivo,
                    banco = rascunho.Banco,
                    conta = rascunho.Conta,
                    quantidade = movimentos.Count,
                    entradas = movimentos.Where(item => item.Valor > 0).Sum(item => item.Valor),
                    saias = movimentos.Where(item => item.Valor < 0).Sum(item => item.Valor),
                    periodoInicial = movimentos.Min(item => item.Data),
                    periodoFinal = movimentos.Max(item => item.Data),
                    // Amostra pequena para exibição na tela — movimentos completos ficam no rascunho em disco
                    movimentos = movimentos.Take(50),
                    truncado = movimentos.Count > 50
                });
            }
            catch (Exception ex)
            {
                // The draft folder is deleted on any failure. Errors from the deletion itself are
                // swallowed so that the original message is still returned as the 400 body.
                try { if (Directory.Exists(pastaRascunho)) Directory.Delete(pastaRascunho, true); } catch { }
                grava_log("Auditor Financeiro - prévia do extrato", ex.Message, nomeSeguro, 0);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// The confirmation uses only the preview id. Everything else is re-read from the draft on
        /// disk, so the batch holds exactly what the preview parsed.
        /// </summary>
        [HttpPost("api/extratos/confirmar")]
        public IActionResult ConfirmarExtrato([FromBody] AuditorFinanceiroConfirmarExtrato request)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            // The id must be 32 hex characters. This restricts the folder that Path.Combine can
            // reach to a direct child of "rascunhos".
            if (request == null || !Regex.IsMatch(request.PreviewId ?? string.Empty, "^[a-f0-9]{32}$", RegexOptions.IgnoreCase))
                return BadRequest("Prévia inválida.");
            var pastaRascunho = Path.Combine(PastaDadosAuditoria(), "rascunhos", request.PreviewId);
            var caminhoRascunho = Path.Combine(pastaRascunho, "rascunho.json");
            if (!System.IO.File.Exists(caminhoRascunho))
                return BadRequest("A prévia expirou ou já foi confirmada.");

            // The duplicate check, the file move, the id assignment and the write of dados.json
            // all happen under one lock. Two confirmations of the same file therefore cannot both
            // pass the hash check.
            lock (DadosAuditoriaLock)
            {
                // Relê o rascunho do disco — não confia no que veio da tela (evita grandes payloads e
                // garante que hash e movimentos são exatamente os que foram parseados no passo anterior)
                var rascunho = JsonSerializer.Deserialize<AuditorFinanceiroRascunho>(
                    System.IO.File.ReadAllText(caminhoRascunho), FonteDadosJsonOptions);
                if (rascunho == null) return BadRequest("A prévia não pôde ser lida.");

                var dados = LerDadosAuditoriaSemLock();
                if (dados.Lotes.Any(item => string.Equals(item.HashSha256, rascunho.HashSha256, StringComparison.OrdinalIgnoreCase)))
                    return Conflict("Este arquivo já foi importado.");

                // The batch gets a new GUID different from the draft id. Its folder under
                // "extratos" receives the uploaded file, moved with overwrite out of the draft
                // folder before that folder is deleted.
                var loteId = Guid.NewGuid().ToString("N");
                var pasta = Path.Combine(PastaDadosAuditoria(), "extratos", loteId);
                Directory.CreateDirectory(pasta);
                var caminho = Path.Combine(pasta, Path.GetFileName(rascunho.Arquivo));
                System.IO.File.Move(rascunho.CaminhoArquivo, caminho, true);

                // Movement ids are first assigned here. Every movement is tied to the new batch,
                // which is what the LoteId filters in reconciliation and in Caso rely on.
                foreach (var movimento in rascunho.Movimentos)
                {
                    movimento.Id = Guid.NewGuid().ToString("N");
                    movimento.LoteId = loteId;
                }

                // The batch period is the real earliest and latest movement date, not the period
                // typed in the preview. The same movements are counted for Quantidade.
                var lote = new AuditorFinanceiroLote
                {
                    Id = loteId,
                    Arquivo = rascunho.Arquivo,
                    Banco = rascunho.Banco,
                    Conta = rascunho.Conta,
                    DataInicial = rascunho.Movimentos.Min(item => item.Data),
                    DataFinal = rascunho.Movimentos.Max(item => item.Data),
                    HashSha256 = rascunho.HashSha256,
                    ImportadoEm = DateTimeOffset.Now,
                    ImportadoPor = UsuarioAtual(),
                    Quantidade = rascunho.Movimentos.Count
                };

                dados.Lotes.Add(lote);
                dados.MovimentosBanco.AddRange(rascunho.Movimentos);
                // An audit event is added to the same data object before it is saved, so the batch
                // and its trail are written in one file replacement.
                AdicionarEvento(dados, "extrato_importado", $"Extrato {lote.Arquivo} confirmado com {lote.Quantidade} movimento(s).", lote.Id);
                PersistirDadosAuditoriaSemLock(dados);

                try { Directory.Delete(pastaRascunho, true); } catch { }
                return AuditorJson(new { ok = true, lote });
            }
        }
        /// <summary>
        /// The ERP source runs outside the data lock with a timeout value of 90. Only the
        /// read-match-replace-write of dados.json is locked, so a slow database does not block
        /// other writers.
        /// </summary>
        [HttpPost("api/conciliacao/executar")]
        public IActionResult ExecutarConciliacao([FromBody] AuditorFinanceiroExecutarConciliacao request)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            request ??= new AuditorFinanceiroExecutarConciliacao();
            if (string.IsNullOrWhiteSpace(request.LoteId))
                return BadRequest("Selecione o documento que será conciliado.");
            var configuracao = LerConfiguracaoFonteDados();
            if (string.IsNullOrWhiteSpace(configuracao.Conexao))
                return BadRequest("Configure a fonte financeira do ERP antes de conciliar.");
            var conexao = LocalizarConexao(configuracao.Conexao, configuracao.UsuarioConexao);
            if (string.IsNullOrWhiteSpace(conexao.Nome))
                return BadRequest("A conexão configurada não está mais disponível.");

            try
            {
                // The command is either the configured read-only query or an EXEC built from the
                // procedure mapping; both are validated in MontarComandoFinanceiro.
                var comandoFinanceiro = MontarComandoFinanceiro(configuracao, request);
                var tabelaErp = ExecutarConsulta(conexao, comandoFinanceiro, 90);
                // The field mapping from the saved configuration turns source columns into the
                // fixed aliases. Missing required aliases throw, and the catch below turns that
                // into a 400.
                var erp = NormalizarMovimentosErp(tabelaErp, configuracao.Origem?.Campos);
                // ERP movements are filtered by DataReferencia, which is the settlement date when
                // present, otherwise the due date, otherwise the issue date.
                if (request.DataInicial.HasValue)
                    erp = erp.Where(item => DataReferencia(item).Date >= request.DataInicial.Value.Date).ToList();
                if (request.DataFinal.HasValue)
                    erp = erp.Where(item => DataReferencia(item).Date <= request.DataFinal.Value.Date).ToList();

                lock (DadosAuditoriaLock)
                {
                    var dados = LerDadosAuditoriaSemLock();
                    var lote = dados.Lotes.FirstOrDefault(item => item.Id == request.LoteId);
                    if (lote == null) return BadRequest("O documento selecionado não foi encontrado.");
                    // Bank movements are narrowed to the selected batch, then optionally by
                    // account (case-insensitive exact match) and by the same inclusive date range.
                    IEnumerable<AuditorFinanceiroMovimentoBanco> bancoQuery = dados.MovimentosBanco;
                    if (!string.IsNullOrWhiteSpace(request.LoteId)) bancoQuery = bancoQuery.Where(item => item.LoteId == request.LoteId);
                    if (!string.IsNullOrWhiteSpace(request.Conta)) bancoQuery = bancoQuery.Where(item => string.Equals(item.Conta, request.Conta, StringComparison.OrdinalIgnoreCase));
                    if (request.DataInicial.HasValue) bancoQuery = bancoQuery.Where(item => item.Data.Date >= request.DataInicial.Value.Date);
                    if (request.DataFinal.HasValue) bancoQuery = bancoQuery.Where(item => item.Data.Date <= request.DataFinal.Value.Date);
                    var banco = bancoQuery.ToList();
                    if (banco.Count == 0 && (!string.IsNullOrWhiteSpace(request.LoteId) || !string.IsNullOrWhiteSpace(request.Conta)))
                        return BadRequest("Não há movimentos bancários importados para o filtro informado.");

                    // ERP movements take the batch id, so each batch keeps its own copy of ERP
                    // movements and cases.
                    foreach (var movimento in erp) movimento.LoteId = request.LoteId;
                    var novosCasos = banco.Count > 0
                        ? Conciliar(erp, banco, request.DiasTolerancia, request.ToleranciaValor)
                        : AuditarInternamente(erp);
                    // Cada documento de extrato representa uma camada de trabalho isolada.
                    // Re-executar substitui apenas os resultados daquela camada e preserva as demais.
                    foreach (var caso in novosCasos) caso.LoteId = request.LoteId;
                    // Earlier cases and ERP movements of this batch are removed before the new
                    // ones are added. Running again replaces only this batch's results, and other
                    // batches are untouched.
                    dados.Casos.RemoveAll(item => item.LoteId == request.LoteId);
                    dados.MovimentosErp.RemoveAll(item => item.LoteId == request.LoteId);
                    dados.MovimentosErp.AddRange(erp);
                    dados.Casos.AddRange(novosCasos);
                    dados.UltimaExecucao = DateTimeOffset.Now;
                    // The batch gets the same timestamp as UltimaExecucao, and a non-null
                    // ConciliadoEm is what makes Painel start counting this batch's cases.
                    lote.ConciliadoEm = dados.UltimaExecucao;
                    AdicionarEvento(dados, "conciliacao_executada", $"Conciliação do documento {lote.Arquivo} executada com {erp.Count} movimento(s) do ERP e {banco.Count} do extrato.", lote.Id);
                    PersistirDadosAuditoriaSemLock(dados);
                    return AuditorJson(new
                    {
                        ok = true,
                        movimentosErp = erp.Count,
                        movimentosBanco = banco.Count,
                        casos = novosCasos.Count,
                        conciliados = novosCasos.Count(item => item.Status == "conciliado"),
                        investigar = novosCasos.Count(item => item.Status == "investigar"),
                        semRegistro = novosCasos.Count(item => item.Status == "sem_registro"),
                        emRevisao = novosCasos.Count(item => item.Status == "em_revisao")
                    });
                }
            }
            catch (Exception ex)
            {
                grava_log("Auditor Financeiro - conciliação", ex.Message, conexao.Nome, 0);
                return BadRequest($"Não foi possível executar a conciliação: {ex.Message}");
            }
        }

        /// <summary>
        /// The filters are optional and combine: batch id exact, status compared after lowercasing,
        /// and a search term matched case-insensitively in the document, description or any
        /// evidence line. Cases not yet reconciled come first, then the most recently updated, with
        /// at most 5000 returned.
        /// </summary>
        [HttpGet("api/casos")]
        public IActionResult Casos(string status = "", string busca = "", string loteId = "")
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            var dados = LerDadosAuditoria();
            IEnumerable<AuditorFinanceiroCaso> casos = dados.Casos;
            if (!string.IsNullOrWhiteSpace(loteId))
                casos = casos.Where(item => item.LoteId == loteId);
            if (!string.IsNullOrWhiteSpace(status))
                casos = casos.Where(item => item.Status == status.Trim().ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(busca))
            {
                var termo = busca.Trim();
                casos = casos.Where(item => item.Documento.Contains(termo, StringComparison.OrdinalIgnoreCase)
                    || item.Descricao.Contains(termo, StringComparison.OrdinalIgnoreCase)
                    || item.Evidencias.Any(ev => ev.Contains(termo, StringComparison.OrdinalIgnoreCase)));
            }
            return AuditorJson(casos.OrderByDescending(item => item.Status != "conciliado").ThenByDescending(item => item.AtualizadoEm).Take(5000));
        }

        /// <summary>
        /// The case is returned with its ERP movements, bank movements and events, resolved by the
        /// ids stored in the case. Events are newest first. An unknown id gives 404.
        /// </summary>
        [HttpGet("api/casos/{id}")]
        public IActionResult Caso(string id)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            var dados = LerDadosAuditoria();
            var caso = dados.Casos.FirstOrDefault(item => item.Id == id);
            if (caso == null) return NotFound();
            return AuditorJson(new
            {
                caso,
                movimentosErp = dados.MovimentosErp.Where(item => caso.MovimentosErp.Contains(item.Id)),
                movimentosBanco = dados.MovimentosBanco.Where(item => caso.MovimentosBanco.Contains(item.Id)),
                eventos = dados.Eventos.Where(item => item.ReferenciaId == caso.Id).OrderByDescending(item => item.Data)
            });
        }

        /// <summary>
        /// Only the five known statuses are accepted after trimming and lowercasing. The
        /// observation is always replaced, and it becomes empty when the request omits it.
        /// </summary>
        [HttpPost("api/casos/{id}/status")]
        public IActionResult AtualizarCaso(string id, [FromBody] AuditorFinanceiroAtualizarCaso request)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            var status = (request?.Status ?? string.Empty).Trim().ToLowerInvariant();
            if (status != "investigar" && status != "em_revisao" && status != "resolvido" && status != "conciliado" && status != "sem_registro")
                return BadRequest("Status inválido.");
            lock (DadosAuditoriaLock)
            {
                var dados = LerDadosAuditoriaSemLock();
                var caso = dados.Casos.FirstOrDefault(item => item.Id == id);
                if (caso == null) return NotFound();
                caso.Status = status;
                caso.Observacao = (request?.Observacao ?? string.Empty).Trim();
                caso.AtualizadoEm = DateTimeOffset.Now;
                // The event text combines the status label and the observation. With an empty
                // observation, Trim removes the trailing space.
                AdicionarEvento(dados, "caso_atualizado", $"Caso alterado para {RotuloStatus(status)}. {caso.Observacao}".Trim(), caso.Id);
                PersistirDadosAuditoriaSemLock(dados);
                return AuditorJson(new { ok = true, caso });
            }
        }

        /// <summary>
        /// The case is read, the prompt is built and the AI is awaited without holding the lock,
        /// since C# does not allow await inside a lock block. The result is then written after
        /// re-reading dados.json under the lock.
        /// </summary>
        [HttpPost("api/casos/{id}/analisar")]
        public async Task<IActionResult> AnalisarCaso(string id, [FromBody] AuditorFinanceiroPergunta request)
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            var dados = LerDadosAuditoria();
            var caso = dados.Casos.FirstOrDefault(item => item.Id == id);
            if (caso == null) return NotFound();
            var erpCaso = dados.MovimentosErp.Where(item => caso.MovimentosErp.Contains(item.Id)).ToList();
            var bancoCaso = dados.MovimentosBanco.Where(item => caso.MovimentosBanco.Contains(item.Id)).ToList();
            var pergunta = (request?.Pergunta ?? string.Empty).Trim();
            // An empty question is allowed and produces the default request for an investigative
            // analysis. More than 2000 characters is rejected.
            if (pergunta.Length > 2000) return BadRequest("A pergunta deve ter no máximo 2.000 caracteres.");

            // The case and its linked movements are serialized with the disk options, so the model
            // sees PascalCase, indented JSON built from the stored data.
            var contexto = JsonSerializer.Serialize(new { caso, movimentosErp = erpCaso, movimentosBanco = bancoCaso }, FonteDadosJsonOptions);
            var prompt = "Atue como analista de conciliação financeira. Use somente os dados fornecidos. Explique hipóteses, evidências e próximos passos de verificação. Não declare fraude, erro comprovado ou culpa; deixe claras as limitações. Responda em português, de forma objetiva, sem inventar dados.\n\nDADOS DO CASO:\n" + contexto +
                (string.IsNullOrWhiteSpace(pergunta) ? "\n\nProduza uma análise investigativa do caso." : "\n\nPERGUNTA DO USUÁRIO:\n" + pergunta);
            try
            {
                var resposta = await GetChatGPTResponseAsync_chatgpt(prompt, UsuarioAtual(), "", "", "", "", "nao", "AuditorFinanceiro", EmpresaAtual, false);
                // The method prefers resultpuro, then result. A false status or an empty text is
                // reported as a 400 without saving anything.
                var analise = (resposta.resultpuro ?? resposta.result ?? string.Empty).Trim();
                if (!resposta.status || string.IsNullOrWhiteSpace(analise))
                    return BadRequest("A IA configurada na FenraVel não retornou uma análise válida.");
                lock (DadosAuditoriaLock)
                {
                    // A fresh copy is read under the lock so that changes saved while the AI was
                    // answering are kept. If the case was removed in the meantime, the analysis is
                    // returned but not stored.
                    var dados2 = LerDadosAuditoriaSemLock();
                    var casoAtual = dados2.Casos.FirstOrDefault(item => item.Id == id);
                    if (casoAtual != null)
                    {
                        casoAtual.AnaliseIa = analise;
                        casoAtual.AtualizadoEm = DateTimeOffset.Now;
                        AdicionarEvento(dados2, "analise_ia", "Análise investigativa gerada para o caso.", id);
                        PersistirDadosAuditoriaSemLock(dados2);
                    }
                }
                return AuditorJson(new { analise });
            }
            catch (Exception ex)
            {
                grava_log("Auditor Financeiro - análise investigativa", ex.Message, id, 0);
                return BadRequest("Não foi possível consultar a IA configurada na FenraVel.");
            }
        }

        /// <summary>
        /// The trail covers all events of the module, newest first, and is capped at 2000.
        /// </summary>
        [HttpGet("api/trilha")]
        public IActionResult Trilha()
        {
            if (!PodeAcessarAuditor()) return StatusCode(403);
            return AuditorJson(LerDadosAuditoria().Eventos.OrderByDescending(item => item.Data).Take(2000));
        }

        /// <summary>
        /// Access requires a login (context first, then session), a company and a module whose type
        /// is this application's. No admin flag is needed.
        /// </summary>
        private bool PodeAcessarAuditor()
        {
            var login = ContextManager.GetValue("login") ?? Session("login") ?? string.Empty;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(EmpresaAtual) || string.IsNullOrWhiteSpace(ModuloAtual)) return false;
            var empresa = EmpresaAtual;
            var modulo = ModuloAtual;
            var tipoModulo = readap("tipomodulo", modulo, empresa).Trim();
            return string.Equals(tipoModulo, TipoAplicativo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The login is taken from the context manager first, then the session. It is recorded as
        /// ImportadoPor and in every event's Usuario.
        /// </summary>
        private string UsuarioAtual()
        {
            return ContextManager.GetValue("login") ?? Session("login") ?? string.Empty;
        }

        /// <summary>
        /// The folder is mpathr()/company/intranet/module/auditor-financeiro, with only the last
        /// segment of company and module used. It is created on every call, so callers can write
        /// into it directly.
        /// </summary>
        private string PastaDadosAuditoria()
        {
            var empresaPasta = Path.GetFileName((EmpresaAtual ?? string.Empty).Trim());
            var projetoPasta = Path.GetFileName((ModuloAtual ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(empresaPasta) || string.IsNullOrWhiteSpace(projetoPasta))
                throw new InvalidOperationException("Empresa ou projeto não identificado.");
            var pasta = Path.Combine(mpathr(), empresaPasta, "intranet", projetoPasta, "auditor-financeiro");
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        private string CaminhoDadosAuditoria()
        {
            return Path.Combine(PastaDadosAuditoria(), "dados.json");
        }

        /// <summary>
        /// The locked read returns a snapshot. Changes made to it are not saved unless a caller
        /// writes them back through PersistirDadosAuditoriaSemLock while holding the lock.
        /// </summary>
        private AuditorFinanceiroDados LerDadosAuditoria()
        {
            lock (DadosAuditoriaLock) return LerDadosAuditoriaSemLock();
        }

        /// <summary>
        /// A missing or unparsable file gives an empty data object. Saving that object would
        /// replace the unreadable file with empty data.
        /// </summary>
        private AuditorFinanceiroDados LerDadosAuditoriaSemLock()
        {
            var caminho = CaminhoDadosAuditoria();
            if (!System.IO.File.Exists(caminho)) return new AuditorFinanceiroDados();
            try { return JsonSerializer.Deserialize<AuditorFinanceiroDados>(System.IO.File.ReadAllText(caminho), FonteDadosJsonOptions) ?? new AuditorFinanceiroDados(); }
            catch { return new AuditorFinanceiroDados(); }
        }

        private void PersistirDadosAuditoriaSemLock(AuditorFinanceiroDados dados)
        {
            PersistirJson(CaminhoDadosAuditoria(), dados);
        }

        /// <summary>
        /// The value is written to a ".tmp" sibling and then moved over the target with overwrite.
        /// A reader sees either the previous full file or the new one. This is used for drafts and
        /// for dados.json.
        /// </summary>
        private static void PersistirJson<T>(string caminho, T valor)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
            var temporario = caminho + ".tmp";
            System.IO.File.WriteAllText(temporario, JsonSerializer.Serialize(valor, FonteDadosJsonOptions));
            System.IO.File.Move(temporario, caminho, true);
        }
        /// <summary>
        /// The file is hashed as a stream and returned as 64 lowercase hex characters. Comparisons
        /// elsewhere are also case-insensitive.
        /// </summary>
        private static async Task<string> CalcularSha256(string caminho)
        {
            await using var stream = System.IO.File.OpenRead(caminho);
            var hash = await SHA256.HashDataAsync(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// The reader is chosen by extension. The switch has no branch for other extensions because
        /// the preview action rejects them before this point.
        /// </summary>
        private List<AuditorFinanceiroMovimentoBanco> LerMovimentosExtrato(string caminho, string extensao, string conta)
        {
            return extensao switch
            {
                ".ofx" => LerOfx(caminho, conta),
                ".csv" => LerCsv(caminho, conta),
                ".xls" or ".xlsx" => LerExcel(caminho, conta),
                _ => throw new InvalidOperationException("Formato não suportado.")
            };
        }

        /// <summary>
        /// OFX tags are matched as SGML-style text with no closing tags required, and each value is
        /// read up to the next '&lt;' or line break. The account in the file is compared with the
        /// account used for the batch before any transaction is read.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoBanco> LerOfx(string caminho, string conta)
        {
            var texto = LerTextoComCodificacao(caminho);
            var contaNoArquivo = Regex.Match(texto, @"<ACCTID>([^<\r\n]+)", RegexOptions.IgnoreCase);
            if (contaNoArquivo.Success)
            {
                // Only letters and digits are kept on both sides. The accounts agree when either
                // ends with the other. For example, file "0001234567" and typed "1234-567" become
                // "0001234567" and "1234567", and they match. The check is skipped when either
                // side has fewer than 4 characters.
                var contaArquivo = Regex.Replace(contaNoArquivo.Groups[1].Value, "[^0-9A-Za-z]", string.Empty);
                var contaInformada = Regex.Replace(conta ?? string.Empty, "[^0-9A-Za-z]", string.Empty);
                // A conta digitada na tela pode ter um dígito de controle ausente no OFX.
                // O sufixo em comum identifica a mesma conta sem aceitar contas realmente diferentes.
                if (contaArquivo.Length >= 4 && contaInformada.Length >= 4
                    && !contaArquivo.EndsWith(contaInformada, StringComparison.OrdinalIgnoreCase)
                    && !contaInformada.EndsWith(contaArquivo, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"A conta do OFX ({contaNoArquivo.Groups[1].Value.Trim()}) não corresponde à conta informada.");
            }
            // Each block runs from a <STMTTRN> up to the next opening tag, a closing </STMTTRN> or
            // </BANKTRANLIST>. Files with or without closing transaction tags therefore split the
            // same way.
            var blocos = Regex.Matches(texto, @"<STMTTRN>(.*?)(?=<STMTTRN>|</BANKTRANLIST>|</STMTTRN>)",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var movimentos = new List<AuditorFinanceiroMovimentoBanco>();
            foreach (Match bloco in blocos)
            {
                string Campo(string nome)
                {
                    var match = Regex.Match(bloco.Value, "<" + nome + ">([^<\\r\\n]+)", RegexOptions.IgnoreCase);
                    return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
                }

                // A transaction without a parsable DTPOSTED or TRNAMT is skipped silently. The OFX
                // amount keeps its sign, so debits stay negative.
                if (!TryDate(Campo("DTPOSTED"), out var data) || !TryDecimal(Campo("TRNAMT"), out var valor)) continue;
                // NAME and MEMO are joined with " · ", skipping blanks and dropping the second
                // when it equals the first. FITID becomes the movement's document.
                var descricao = string.Join(" · ", new[] { Campo("NAME"), Campo("MEMO") }.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct());
                movimentos.Add(new AuditorFinanceiroMovimentoBanco { Data = data, Valor = valor, Documento = Campo("FITID"), Descricao = descricao, Conta = conta });
            }
            return movimentos;
        }

        /// <summary>
        /// The first ORG value is used as the bank, or BANKID when ORG is absent, and the first
        /// ACCTID as the account. Absent tags give empty strings.
        /// </summary>
        private static (string Banco, string Conta) DetectarMetadadosOfx(string caminho)
        {
            var texto = LerTextoComCodificacao(caminho);
            string Campo(string nome)
            {
                var match = Regex.Match(texto, "<" + nome + ">([^<\\r\\n]+)", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
            }
            var banco = Campo("ORG");
            if (string.IsNullOrWhiteSpace(banco)) banco = Campo("BANKID");
            return (banco, Campo("ACCTID"));
        }

        /// <summary>
        /// Blank lines are dropped, the first line is the header and at least one data line is
        /// required.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoBanco> LerCsv(string caminho, string conta)
        {
            var linhas = LerTextoComCodificacao(caminho).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (linhas.Length < 2) throw new InvalidOperationException("O CSV não possui linhas suficientes.");
            // The separator is whichever of ';', ',', tab and '|' appears most often in the
            // header. Ties go to the earlier one in that list, since OrderByDescending is stable,
            // so "data;valor,x" picks ';'.
            var separador = new[] { ';', ',', '\t', '|' }.OrderByDescending(c => linhas[0].Count(ch => ch == c)).First();
            var cabecalhos = ParseLinhaDelimitada(linhas[0], separador).Select(NormalizarCabecalho).ToList();
            var indiceData = IndiceCabecalho(cabecalhos, "data", "dtmovimento", "datamovimento", "date", "posteddate");
            var indiceValor = IndiceCabecalho(cabecalhos, "valor", "amount", "valorlançamento", "valorLancamento", "quantia");
            var indiceCredito = IndiceCabecalho(cabecalhos, "credito", "credit");
            var indiceDebito = IndiceCabecalho(cabecalhos, "debito", "debit");
            var indiceDescricao = IndiceCabecalho(cabecalhos, "descricao", "historico", "memo", "description", "lançamento", "lancamento");
            var indiceDocumento = IndiceCabecalho(cabecalhos, "documento", "fitid", "id", "numero", "número");
            // A date column is required, plus either a value column or a credit or debit column.
            // The aliases are compared after NormalizarCabecalho, so "Data Movimento" matches
            // "datamovimento".
            if (indiceData < 0 || (indiceValor < 0 && indiceCredito < 0 && indiceDebito < 0))
                throw new InvalidOperationException("Não encontrei as colunas de data e valor no CSV.");

            var movimentos = new List<AuditorFinanceiroMovimentoBanco>();
            for (var i = 1; i < linhas.Length; i++)
            {
                var colunas = ParseLinhaDelimitada(linhas[i], separador);
                string Get(int ix) => ix >= 0 && ix < colunas.Count ? colunas[ix].Trim() : string.Empty;
                if (!TryDate(Get(indiceData), out var data)) continue;
                decimal valor = 0;
                // When a single value column exists, credit and debit are ignored. A value that
                // fails to parse stays 0, and the line is then skipped below.
                if (indiceValor >= 0) TryDecimal(Get(indiceValor), out valor);
                else
                {
                    // Credit is added and debit subtracted, both as absolute values. For example,
                    // credit "100,00" and debit "-30,00" give 70.00.
                    if (TryDecimal(Get(indiceCredito), out var credito)) valor += Math.Abs(credito);
                    if (TryDecimal(Get(indiceDebito), out var debito)) valor -= Math.Abs(debito);
                }
                // Zero-value lines are dropped, whether they are truly zero or could not be
                // parsed.
                if (valor == 0) continue;
                movimentos.Add(new AuditorFinanceiroMovimentoBanco
                {
                    Data = data,
                    Valor = valor,
                    Documento = Get(indiceDocumento),
                    Descricao = Get(indiceDescricao),
                    Conta = conta
                });
            }
            return movimentos;
        }

        /// <summary>
        /// The code page provider is registered before reading. The first sheet with more than one
        /// row is used.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoBanco> LerExcel(string caminho, string conta)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = System.IO.File.Open(caminho, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            var dataSet = reader.AsDataSet();
            var tabela = dataSet.Tables.Cast<DataTable>().FirstOrDefault(item => item.Rows.Count > 1) ?? throw new InvalidOperationException("A planilha não possui dados.");
            // The header row is the one with the most non-empty cells among the first 10 rows.
            // Ties go to the earliest row, so title lines above a table are skipped.
            var indiceCabecalho = Enumerable.Range(0, Math.Min(10, tabela.Rows.Count))
                .OrderByDescending(i => tabela.Rows[i].ItemArray.Count(v => !string.IsNullOrWhiteSpace(v?.ToString())))
                .First();
            var cabecalhos = tabela.Rows[indiceCabecalho].ItemArray.Select(v => NormalizarCabecalho(v?.ToString() ?? string.Empty)).ToList();
            var indiceData = IndiceCabecalho(cabecalhos, "data", "dtmovimento", "datamovimento", "date", "posteddate");
            var indiceValor = IndiceCabecalho(cabecalhos, "valor", "amount", "valorlançamento", "valorlancamento", "quantia");
            var indiceCredito = IndiceCabecalho(cabecalhos, "credito", "credit");
            var indiceDebito = IndiceCabecalho(cabecalhos, "debito", "debit");
            var indiceDescricao = IndiceCabecalho(cabecalhos, "descricao", "historico", "memo", "description", "lançamento", "lancamento");
            var indiceDocumento = IndiceCabecalho(cabecalhos, "documento", "fitid", "id", "numero", "número");
            if (indiceData < 0 || (indiceValor < 0 && indiceCredito < 0 && indiceDebito < 0))
                throw new InvalidOperationException("Não encontrei as colunas de data e valor na planilha.");

            // An index that is -1 or past the last column yields an empty string, so optional
            // columns read as blank instead of throwing.
            object? Valor(int indice, int linha) => indice >= 0 && indice < tabela.Columns.Count ? tabela.Rows[linha][indice] : string.Empty;
            string Texto(int indice, int linha) => Valor(indice, linha)?.ToString()?.Trim() ?? string.Empty;
            var movimentos = new List<AuditorFinanceiroMovimentoBanco>();
            for (var linha = indiceCabecalho + 1; linha < tabela.Rows.Count; linha++)
            {
                DateTime data;
                // The date cell is tried as a DateTime, then as a double OLE Automation date, and
                // then as text through TryDate. A row with none of these is skipped.
                if (Valor(indiceData, linha) is DateTime datetime) data = datetime;
                else if (Valor(indiceData, linha) is double dataNumerica) data = DateTime.FromOADate(dataNumerica);
                else if (!TryDate(Texto(indiceData, linha), out data)) continue;
                decimal valor = 0;
                // The amount works as in the CSV reader: a value column wins, otherwise the credit
                // is added and the debit subtracted as absolute values. Cells are parsed from
                // their text form.
                if (indiceValor >= 0) TryDecimal(Texto(indiceValor, linha), out valor);
                else
                {
                    if (TryDecimal(Texto(indiceCredito, linha), out var credito)) valor += Math.Abs(credito);
                    if (TryDecimal(Texto(indiceDebito, linha), out var debito)) valor -= Math.Abs(debito);
                }
                if (valor == 0) continue;
                movimentos.Add(new AuditorFinanceiroMovimentoBanco
                {
                    Data = data,
                    Valor = valor,
                    Documento = Texto(indiceDocumento, linha),
                    Descricao = Texto(indiceDescricao, linha),
                    Conta = conta
                });
            }
            return movimentos;
        }

        /// <summary>
        /// The bytes are decoded first as strict UTF-8, which throws on invalid sequences, and a
        /// leading BOM is removed. When that fails, the text is decoded again as code page 1252.
        /// </summary>
        private static string LerTextoComCodificacao(string caminho)
        {
            var bytes = System.IO.File.ReadAllBytes(caminho);
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
        }

        /// <summary>
        /// A quote toggles the quoted state and is not kept. A doubled quote inside quotes becomes
        /// one literal quote, and separators inside quotes are kept as text. The last field is
        /// always added, so "a;" gives ["a", ""] and an empty line gives [""].
        /// </summary>
        private static List<string> ParseLinhaDelimitada(string linha, char separador)
        {
            var colunas = new List<string>();
            var atual = new StringBuilder();
            var dentroAspas = false;
            for (var i = 0; i < linha.Length; i++)
            {
                var c = linha[i];
                if (c == '"')
                {
                    if (dentroAspas && i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; }
                    else dentroAspas = !dentroAspas;
                    continue;
                }
                if (c == separador && !dentroAspas)
                {
                    colunas.Add(atual.ToString());
                    atual.Clear();
                    continue;
                }
                atual.Append(c);
            }
            colunas.Add(atual.ToString());
            return colunas;
        }

        /// <summary>
        /// The text is lowercased, decomposed and stripped of combining marks, whitespace, '_', '-'
        /// and '.'. For example, "Valor_Lançamento" becomes "valorlancamento" and "Histórico"
        /// becomes "historico". The same function is reused to compare accounts and text tokens.
        /// </summary>
        private static string NormalizarCabecalho(string valor)
        {
            var normalizado = (valor ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            return new string(normalizado.Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && !char.IsWhiteSpace(c) && c != '_' && c != '-' && c != '.').ToArray());
        }

        /// <summary>
        /// The aliases go through the same normalization as the headers. The first header equal to
        /// any alias wins, and -1 means the column is absent.
        /// </summary>
        private static int IndiceCabecalho(List<string> cabecalhos, params string[] nomes)
        {
            var normalizados = nomes.Select(NormalizarCabecalho).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return cabecalhos.FindIndex(item => normalizados.Contains(item));
        }

        /// <summary>
        /// Text starting with 8 to 14 digits is read from its first 8 as yyyyMMdd, which covers OFX
        /// timestamps with time and zone suffixes. Otherwise fixed formats are tried day-first, and
        /// then a general pt-BR parse.
        /// </summary>
        private static bool TryDate(string valor, out DateTime data)
        {
            valor = (valor ?? string.Empty).Trim();
            if (Regex.IsMatch(valor, @"^\d{8,14}"))
            {
                var dataNumerica = valor[..8];
                if (DateTime.TryParseExact(dataNumerica, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out data))
                    return true;
            }
            // The day-first formats come before MM/dd/yyyy, so an ambiguous "03/04/…" is read as
            // day 3 of month 4. Only values that are invalid day-first, such as a first part of 13
            // or more in the second position, reach the month-first format.
            string[] formatos = { "dd/MM/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "MM/dd/yyyy", "dd/MM/yy", "d/M/yyyy" };
            return DateTime.TryParseExact(valor, formatos, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out data)
                || DateTime.TryParse(valor, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.AllowWhiteSpaces, out data);
        }

        private static bool TryDecimal(string valor, out decimal numero)
        {
            // Every character except digits, ',', '.', '-' and '+' is removed, so currency symbols
            // and spaces go. "R$ 1.234,56" becomes "1.234,56".
            valor = Regex.Replace((valor ?? string.Empty).Trim(), @"[^0-9,\.\-\+]", string.Empty);
            if (string.IsNullOrWhiteSpace(valor)) { numero = 0; return false; }
            // With both separators present, the last one is the decimal mark. "1.234,56" gives
            // 1234.56 and "1,234.56" gives 1234.56. A lone comma is the decimal mark, so "12,34"
            // gives 12.34. A lone dot stays decimal, so "1.234" gives 1.234.
            if (valor.Contains(',') && valor.Contains('.'))
            {
                if (valor.LastIndexOf(',') > valor.LastIndexOf('.')) valor = valor.Replace(".", string.Empty).Replace(',', '.');
                else valor = valor.Replace(",", string.Empty);
            }
            else if (valor.Contains(',')) valor = valor.Replace(',', '.');
            return decimal.TryParse(valor, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out numero);
        }


        /// <summary>
        /// Query mode returns the saved query after checking it again with
        /// EhConsultaSomenteLeitura. Procedure mode builds an EXEC with named arguments from the
        /// parameter mapping.
        /// </summary>
        private string MontarComandoFinanceiro(AuditorFinanceiroFonteDadosConfiguracao configuracao, AuditorFinanceiroExecutarConciliacao request)
        {
            // Em modo procedure o usuário informa os parâmetros nomeados dela.
            if (!string.Equals(configuracao.Origem?.Modo, "procedure", StringComparison.OrdinalIgnoreCase))
            {
                if (!EhConsultaSomenteLeitura(configuracao.Query))
                    throw new InvalidOperationException("A query configurada não é uma consulta de leitura válida.");
                return configuracao.Query;
            }

            var procedure = configuracao.Origem.Procedure.Trim();
            // The procedure name must pass the same one- or two-part pattern used by
            // CamposProcedure, and the name is then placed into the EXEC text as stored.
            if (!Regex.IsMatch(procedure, @"^(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*)(?:\.(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*))?$"))
                throw new InvalidOperationException("A procedure configurada é inválida.");
            var argumentos = new List<string>();
            foreach (var parametro in configuracao.Origem.Parametros)
            {
                // Only keys shaped like "@Name" become arguments; any other key is skipped without
                // error.
                if (!Regex.IsMatch(parametro.Key, @"^@[A-Za-z_][A-Za-z0-9_]*$")) continue;
                // Each mapping value is a token. "empresa_id" uses the current company,
                // "data_inicial" and "data_final" use the request dates as yyyy-MM-dd, and
                // "ano_mes" uses the start date as yyyyMM. Any other token, or a missing date,
                // gives NULL.
                string? valor = parametro.Value switch
                {
                    "empresa_id" => EmpresaAtual,
                    "data_inicial" => request.DataInicial?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    "data_final" => request.DataFinal?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    "ano_mes" => request.DataInicial?.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture),
                    _ => null
                };
                // Argumentos ausentes usam NULL em vez de string vazia para que um parâmetro
                // tipado pela procedure não falhe por coerção.
                var literal = valor == null ? "NULL" : "N'" + valor.Replace("'", "''") + "'";
                // For example, the mapping {"@Ini":"data_inicial","@Emp":"empresa_id"} produces
                // "EXEC [dbo].[x] @Ini=N'<start date>', @Emp=N'<company>'". Embedded quotes are
                // doubled.
                argumentos.Add($"{parametro.Key}={literal}");
            }
            return "EXEC " + procedure + (argumentos.Count > 0 ? " " + string.Join(", ", argumentos) : string.Empty);
        }

        /// <summary>
        /// Each source row becomes an ERP movement by fixed alias names. The eight required aliases
        /// must resolve or the whole call throws. DATA_BAIXA, PESSOA_ID, PESSOA and HISTORICO are
        /// optional and become empty or null when absent.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoErp> NormalizarMovimentosErp(DataTable tabela, Dictionary<string, string> mapeamento)
        {
            string? Coluna(string nome)
            {
                // A mapping value, when present, replaces the alias with the source column name.
                // That name is then looked up case-insensitively, so {"VALOR":"vl_titulo"} finds a
                // column "VL_TITULO". Null means neither form exists.
                var origem = mapeamento?.FirstOrDefault(par => string.Equals(par.Key, nome, StringComparison.OrdinalIgnoreCase)).Value;
                if (!string.IsNullOrWhiteSpace(origem))
                    nome = origem;
                return tabela.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, nome, StringComparison.OrdinalIgnoreCase))?.ColumnName;
            }
            var obrigatorios = new[] { "EMPRESA_ID", "DOCUMENTO", "TIPO_MOVIMENTO", "DATA_EMISSAO", "DATA_VENCIMENTO", "VALOR", "CONTA_ID", "STATUS" };
            var ausentes = obrigatorios.Where(item => Coluna(item) == null).ToList();
            if (ausentes.Count > 0) throw new InvalidOperationException("A fonte não retornou os aliases: " + string.Join(", ", ausentes));
            object? Valor(DataRow row, string nome)
            {
                var coluna = Coluna(nome);
                return coluna != null && row[coluna] != DBNull.Value ? row[coluna] : null;
            }
            // Texts use invariant conversion and are trimmed; null and DBNull become empty
            // strings.
            string Texto(DataRow row, string nome) => Convert.ToString(Valor(row, nome), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            DateTime? Data(DataRow row, string nome)
            {
                var valor = Valor(row, nome);
                if (valor is DateTime data) return data;
                // Database dates are used directly, and other values go through TryDate. An
                // unparsable or missing date is null, and DataReferencia later falls back past it.
                return TryDate(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, out var convertida) ? convertida : null;
            }
            decimal Decimal(DataRow row, string nome)
            {
                var valor = Valor(row, nome);
                // Decimals pass through, and other numeric types convert directly. Strings and
                // failed conversions go to TryDecimal, and anything still unparsable counts as 0,
                // which drops the row below.
                if (valor is decimal numero) return numero;
                // Numeric database types convert directly. Strings, such as "1.234,56" or "12,34",
                // go to TryDecimal.
                if (valor is IConvertible && valor is not string)
                {
                    try { return Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture); }
                    catch { }
                }
                return TryDecimal(Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, out var parseado) ? parseado : 0;
            }

            var movimentos = tabela.Rows.Cast<DataRow>()
                .Select((row, index) => new AuditorFinanceiroMovimentoErp
                {
                    Id = Guid.NewGuid().ToString("N"),
                    EmpresaId = Texto(row, "EMPRESA_ID"),
                    Documento = Texto(row, "DOCUMENTO"),
                    TipoMovimento = Texto(row, "TIPO_MOVIMENTO"),
                    DataEmissao = Data(row, "DATA_EMISSAO"),
                    DataVencimento = Data(row, "DATA_VENCIMENTO"),
                    DataBaixa = Data(row, "DATA_BAIXA"),
                    PossuiCampoDataBaixa = Coluna("DATA_BAIXA") != null,
                    Valor = Decimal(row, "VALOR"),
                    ContaId = Texto(row, "CONTA_ID"),
                    PessoaId = Texto(row, "PESSOA_ID"),
                    Pessoa = Texto(row, "PESSOA"),
                    Status = Texto(row, "STATUS"),
                    Historico = Texto(row, "HISTORICO")
                })
                .Where(item => item.Valor != 0)
                .Take(200000)
                .ToList();
            return movimentos;
        }

        /// <summary>
        /// The reference date is the settlement date, then the due date, then the issue date. A
        /// movement with none of them gets DateTime.MinValue, which never falls inside a date
        /// window.
        /// </summary>
        private static DateTime DataReferencia(AuditorFinanceiroMovimentoErp item) => item.DataBaixa ?? item.DataVencimento ?? item.DataEmissao ?? DateTime.MinValue;

        /// <summary>
        /// The sign comes only from TipoMovimento: text containing pagar, pagamento, débito or
        /// saída (with or without accents) gives a negative amount, and anything else gives a
        /// positive one. For example, Valor 150 with "PAGAR" expects -150, and with "RECEBER" it
        /// expects +150.
        /// </summary>
        private static decimal ValorBancarioEsperado(AuditorFinanceiroMovimentoErp item)
        {
            var saida = Regex.IsMatch(item.TipoMovimento ?? string.Empty, "pagar|pagamento|debito|débito|saida|saída", RegexOptions.IgnoreCase);
            return saida ? -Math.Abs(item.Valor) : Math.Abs(item.Valor);
        }

        /// <summary>
        /// Matching is greedy, in three passes: 1:1, then one ERP movement to 2–4 bank movements,
        /// then one bank movement to 2–4 ERP movements. Each movement is used at most once across
        /// the passes. Leftovers become cases to investigate, and duplicates are grouped
        /// separately.
        /// </summary>
        private static List<AuditorFinanceiroCaso> Conciliar(List<AuditorFinanceiroMovimentoErp> erp, List<AuditorFinanceiroMovimentoBanco> banco, int dias, decimal tolerancia)
        {
            // A day window of 0 or less becomes 3, and larger values are capped at 31. A tolerance
            // of 0 or less becomes 0.01, and the range is 0.01 to 1000.
            dias = Math.Clamp(dias <= 0 ? 3 : dias, 0, 31);
            tolerancia = Math.Clamp(tolerancia <= 0 ? 0.01m : tolerancia, 0.01m, 1000);
            var casos = new List<AuditorFinanceiroCaso>();
            var erpUsado = new HashSet<string>();
            var bancoUsado = new HashSet<string>();

            // 1:1 direto e único (prioridade alta)
            foreach (var movErp in erp.OrderBy(DataReferencia))
            {
                var esperado = ValorBancarioEsperado(movErp);
                var movBanco = banco
                    .Where(item => !bancoUsado.Contains(item.Id))
                    .Where(item => Math.Abs(item.Valor - esperado) <= tolerancia)
                    .Where(item => Math.Abs((item.Data.Date - DataReferencia(movErp).Date).TotalDays) <= dias)
                    .Where(item => ContasCompativeis(movErp.ContaId, item.Conta))
                    .OrderBy(item => Math.Abs((item.Data.Date - DataReferencia(movErp).Date).TotalDays))
                    .ThenByDescending(item => Semelhanca(movErp.Documento + " " + movErp.Pessoa + " " + movErp.Historico, item.Documento + " " + item.Descricao))
                    .FirstOrDefault();
                if (movBanco == null) continue;
                erpUsado.Add(movErp.Id);
                bancoUsado.Add(movBanco.Id);
                casos.Add(NovoCaso("conciliacao", "conciliado", new[] { movErp }, new[] { movBanco }, "Correspondência 1:1 por valor, data e conta."));
            }

            // 1 ERP -> N banco (um lançamento do ERP pago em vários movimentos bancários)
            foreach (var movErp in erp.Where(item => !erpUsado.Contains(item.Id)).ToList())
            {
                var esperado = ValorBancarioEsperado(movErp);
                var candidatos = banco
                    .Where(item => !bancoUsado.Contains(item.Id))
                    .Where(item => item.Valor != 0 && Math.Sign(item.Valor) == Math.Sign(esperado))
                    .Where(item => Math.Abs((item.Data.Date - DataReferencia(movErp).Date).TotalDays) <= dias)
                    .Where(item => ContasCompativeis(movErp.ContaId, item.Conta))
                    .OrderBy(item => Math.Abs((item.Data.Date - DataReferencia(movErp).Date).TotalDays))
                    .Take(12)
                    .ToList();
                // Only combinations of 2 to 4 items count here. A single-item hit would already
                // have been found in the 1:1 pass.
                var combinacao = EncontrarCombinacao(candidatos, esperado, tolerancia, 4);
                if (combinacao.Count < 2) continue;
                erpUsado.Add(movErp.Id);
                combinacao.ForEach(item => bancoUsado.Add(item.Id));
                casos.Add(NovoCaso("conciliacao", "conciliado", new[] { movErp }, combinacao, "Correspondência 1:N por soma de movimentos bancários."));
            }

            // 1 banco -> N ERP (ex.: um extrato com vários lançamentos no caixa/ERP)
            foreach (var movBanco in banco.Where(item => !bancoUsado.Contains(item.Id)).ToList())
            {
                var candidatos = erp
                    .Where(item => !erpUsado.Contains(item.Id))
                    .Where(item => Math.Sign(ValorBancarioEsperado(item)) == Math.Sign(movBanco.Valor))
                    .Where(item => Math.Abs((DataReferencia(item).Date - movBanco.Data.Date).TotalDays) <= dias)
                    .Where(item => ContasCompativeis(item.ContaId, movBanco.Conta))
                    .OrderBy(item => Math.Abs((DataReferencia(item).Date - movBanco.Data.Date).TotalDays))
                    .Take(12)
                    .ToList();
                var combinacao = EncontrarCombinacaoErp(candidatos, movBanco.Valor, tolerancia, 4);
                if (combinacao.Count < 2) continue;
                combinacao.ForEach(item => erpUsado.Add(item.Id));
                bancoUsado.Add(movBanco.Id);
                casos.Add(NovoCaso("conciliacao", "conciliado", combinacao, new[] { movBanco }, "Correspondência N:1 por soma de lançamentos do ERP."));
            }

            // Duplicidades reais do ERP (mesma empresa + mesmo documento + mesma pessoa + mesmo valor).
            // Não sinaliza padrões legítimos como parcelas (mesmo doc, valores diferentes) ou
            // lançamentos recorrentes mensais (mesmo doc, meses diferentes).
            var idsDuplicados = new HashSet<string>();
            // The duplicate key combines company, document, the absolute value formatted with two
            // decimals, and the person id, compared case-insensitively. Movements already
            // reconciled above can also appear in a duplicate case. Blank documents are never
            // grouped.
            var gruposDuplicados = erp.Where(item => !string.IsNullOrWhiteSpace(item.Documento))
                .GroupBy(item => $"{item.EmpresaId}|{item.Documento}|{Math.Abs(item.Valor):0.00}|{item.PessoaId}", StringComparer.OrdinalIgnoreCase)
                .Where(grupo => grupo.Count() > 1);
            foreach (var grupo in gruposDuplicados)
            {
                var duplicados = grupo.ToList();
                duplicados.ForEach(item => idsDuplicados.Add(item.Id));
                casos.Add(NovoCaso("possivel_duplicidade", "em_revisao", duplicados, Array.Empty<AuditorFinanceiroMovimentoBanco>(), "Registros do ERP apresentam empresa, documento, pessoa e valor coincidentes. Confirme parcelas e baixas antes de qualquer correção."));
            }

            // Itens do ERP sem bancário equivalente
            foreach (var movErp in erp.Where(item => !erpUsado.Contains(item.Id) && !idsDuplicados.Contains(item.Id)))
                casos.Add(NovoCaso("conciliacao", "investigar", new[] { movErp }, Array.Empty<AuditorFinanceiroMovimentoBanco>(), "Não foi encontrado movimento bancário correspondente. Verifique outra conta, outra data, agrupamento ou estorno."));

            // Itens bancários sem registro no ERP
            foreach (var movBanco in banco.Where(item => !bancoUsado.Contains(item.Id)))
                casos.Add(NovoCaso("conciliacao", "sem_registro", Array.Empty<AuditorFinanceiroMovimentoErp>(), new[] { movBanco }, "Movimento bancário sem lançamento correspondente no ERP. Verifique tarifa, lançamento pendente ou conta incorreta."));

            return casos;
        }

        /// <summary>
        /// With no bank movements to compare against, the ERP data is checked on its own. Duplicate
        /// groups get one review case each. Every other movement is checked for a settled status
        /// without a settlement date, or for a due date before the issue date.
        /// </summary>
        private static List<AuditorFinanceiroCaso> AuditarInternamente(List<AuditorFinanceiroMovimentoErp> erp)
        {
            var casos = new List<AuditorFinanceiroCaso>();
            var idsComCaso = new HashSet<string>();
            // Mesmo número de documento não significa duplicidade, pois lançamentos
            // recorrentes mensais são legítimos. Só sinaliza com empresa+documento+pessoa+valor idênticos.
            var duplicados = erp.Where(item => !string.IsNullOrWhiteSpace(item.Documento))
                .GroupBy(item => $"{item.EmpresaId}|{item.Documento}|{Math.Abs(item.Valor):0.00}|{item.PessoaId}", StringComparer.OrdinalIgnoreCase)
                .Where(grupo => grupo.Count() > 1);
            foreach (var grupo in duplicados)
            {
                var itens = grupo.ToList();
                itens.ForEach(item => idsComCaso.Add(item.Id));
                casos.Add(NovoCaso("possivel_duplicidade", "em_revisao", itens, Array.Empty<AuditorFinanceiroMovimentoBanco>(), "Registros do ERP apresentam empresa, documento, pessoa e valor coincidentes. Confirme parcelas e baixas antes de qualquer correção."));
            }

            foreach (var item in erp.Where(movimento => !idsComCaso.Contains(movimento.Id)))
            {
                // A missing settlement date is flagged only when the source has the DATA_BAIXA
                // column and the status text contains "baix", "pag" or "liquid". This check wins
                // over the date check when both apply.
                var baixaSemData = item.PossuiCampoDataBaixa
                    && Regex.IsMatch(item.Status ?? string.Empty, "baix|pag|liquid", RegexOptions.IgnoreCase)
                    && !item.DataBaixa.HasValue;
                var dataInvalida = item.DataEmissao.HasValue && item.DataVencimento.HasValue
                    && item.DataVencimento.Value.Date < item.DataEmissao.Value.Date;
                if (baixaSemData || dataInvalida)
                {
                    var explicacao = baixaSemData
                        ? "O título está marcado como baixado/pago, mas a fonte não retornou a data de baixa. Confira a liquidação e o mapeamento do ERP."
                        : "A data de vencimento é anterior à data de emissão. Confira o documento e a origem das datas.";
                    casos.Add(NovoCaso(baixaSemData ? "baixa_inconsistente" : "datas_inconsistentes", "em_revisao", new[] { item }, Array.Empty<AuditorFinanceiroMovimentoBanco>(), explicacao));
                }
            }
            return casos;
        }

        /// <summary>
        /// The ERP side is summed with expected bank signs, so the difference is the bank total
        /// minus the ERP total. For a receivable of 100 matched by bank +99.99, Diferenca is -0.01.
        /// </summary>
        private static AuditorFinanceiroCaso NovoCaso(string tipo, string status, IEnumerable<AuditorFinanceiroMovimentoErp> erp, IEnumerable<AuditorFinanceiroMovimentoBanco> banco, string explicacao)
        {
            var casoErp = erp.ToList();
            var casoBanco = banco.ToList();
            var valorErp = casoErp.Sum(ValorBancarioEsperado);
            var valorBanco = casoBanco.Sum(item => item.Valor);
            return new AuditorFinanceiroCaso
            {
                Id = Guid.NewGuid().ToString("N"),
                Tipo = tipo,
                Status = status,
                Documento = string.Join(", ", casoErp.Select(item => item.Documento).Concat(casoBanco.Select(item => item.Documento)).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct()).Trim(),
                Descricao = string.Join(" · ", casoErp.Select(item => item.Pessoa).Concat(casoBanco.Select(item => item.Descricao)).Where(item => !string.IsNullOrWhiteSpace(item)).Distinct()).Trim(),
                Data = casoErp.Select(DataReferencia).Concat(casoBanco.Select(item => item.Data)).Where(item => item > DateTime.MinValue).DefaultIfEmpty().Min(),
                ValorErp = valorErp,
                ValorBanco = valorBanco,
                Diferenca = valorBanco - valorErp,
                MovimentosErp = casoErp.Select(item => item.Id).ToList(),
                MovimentosBanco = casoBanco.Select(item => item.Id).ToList(),
                Explicacao = explicacao,
                Evidencias = new List<string> { $"ERP: {casoErp.Count} movimento(s), {valorErp:C}", $"Extrato: {casoBanco.Count} movimento(s), {valorBanco:C}", $"Diferença: {valorBanco - valorErp:C}" },
                CriadoEm = DateTimeOffset.Now,
                AtualizadoEm = DateTimeOffset.Now
            };
        }

        /// <summary>
        /// A blank account on either side is treated as compatible. Otherwise both sides are
        /// normalized and compared by suffix, so "0001-12345" and "12345" (becoming "000112345" and
        /// "12345") match.
        /// </summary>
        private static bool ContasCompativeis(string erp, string banco)
        {
            if (string.IsNullOrWhiteSpace(erp) || string.IsNullOrWhiteSpace(banco)) return true;
            return NormalizarCabecalho(erp).EndsWith(NormalizarCabecalho(banco), StringComparison.OrdinalIgnoreCase)
                || NormalizarCabecalho(banco).EndsWith(NormalizarCabecalho(erp), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both texts are normalized and split on the remaining non-alphanumeric characters. Only
        /// tokens longer than two characters are kept, and the score is the number of distinct
        /// tokens the two texts share.
        /// </summary>
        private static int Semelhanca(string a, string b)
        {
            var tokensA = Regex.Split(NormalizarCabecalho(a), @"[^a-z0-9]+").Where(item => item.Length > 2).ToHashSet();
            var tokensB = Regex.Split(NormalizarCabecalho(b), @"[^a-z0-9]+").Where(item => item.Length > 2).ToHashSet();
            return tokensA.Intersect(tokensB).Count();
        }

        /// <summary>
        /// Subset sizes are tried from 2 up to min(max, count), and within each size, index
        /// combinations are searched by backtracking. The first set whose sum is within the
        /// tolerance of the target is returned. Since candidates arrive sorted by date distance,
        /// closer movements are preferred. With 12 candidates and max 4, at most 66 + 220 + 495
        /// sets are tried.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoBanco> EncontrarCombinacao(List<AuditorFinanceiroMovimentoBanco> itens, decimal alvo, decimal tolerancia, int max)
        {
            for (var tamanho = 2; tamanho <= Math.Min(max, itens.Count); tamanho++)
            {
                var resultado = new List<AuditorFinanceiroMovimentoBanco>();
                bool Buscar(int inicio, int restantes, decimal soma)
                {
                    if (restantes == 0) return Math.Abs(soma - alvo) <= tolerancia;
                    // The loop bound leaves enough items for the picks still remaining, so each
                    // branch can complete the subset. On a failed branch, the last pick is removed
                    // before the next index is tried.
                    for (var i = inicio; i <= itens.Count - restantes; i++)
                    {
                        resultado.Add(itens[i]);
                        if (Buscar(i + 1, restantes - 1, soma + itens[i].Valor)) return true;
                        resultado.RemoveAt(resultado.Count - 1);
                    }
                    return false;
                }
                if (Buscar(0, tamanho, 0)) return resultado;
            }
            return new List<AuditorFinanceiroMovimentoBanco>();
        }

        /// <summary>
        /// This follows the same search, but sums the expected bank values of ERP movements.
        /// Payables therefore count as negative against a negative bank movement.
        /// </summary>
        private static List<AuditorFinanceiroMovimentoErp> EncontrarCombinacaoErp(List<AuditorFinanceiroMovimentoErp> itens, decimal alvo, decimal tolerancia, int max)
        {
            for (var tamanho = 2; tamanho <= Math.Min(max, itens.Count); tamanho++)
            {
                var resultado = new List<AuditorFinanceiroMovimentoErp>();
                bool Buscar(int inicio, int restantes, decimal soma)
                {
                    if (restantes == 0) return Math.Abs(soma - alvo) <= tolerancia;
                    for (var i = inicio; i <= itens.Count - restantes; i++)
                    {
                        resultado.Add(itens[i]);
                        if (Buscar(i + 1, restantes - 1, soma + ValorBancarioEsperado(itens[i]))) return true;
                        resultado.RemoveAt(resultado.Count - 1);
                    }
                    return false;
                }
                if (Buscar(0, tamanho, 0)) return resultado;
            }
            return new List<AuditorFinanceiroMovimentoErp>();
        }

        /// <summary>
        /// An event gets a new id, the current user and the current time. It is added only to the
        /// given data object and is written to disk when the caller saves that object.
        /// </summary>
        private void AdicionarEvento(AuditorFinanceiroDados dados, string tipo, string descricao, string referenciaId = "")
        {
            dados.Eventos.Add(new AuditorFinanceiroEvento
            {
                Id = Guid.NewGuid().ToString("N"),
                Tipo = tipo,
                Descricao = descricao,
                ReferenciaId = referenciaId,
                Usuario = UsuarioAtual(),
                Data = DateTimeOffset.Now
            });
        }

        /// <summary>
        /// The map turns a status code into its label for the event text, such as "em_revisao" into
        /// "em revisão". An unknown code is returned unchanged.
        /// </summary>
        private static string RotuloStatus(string status) => status switch
        {
            "conciliado" => "conciliado",
            "investigar" => "investigar",
            "sem_registro" => "sem registro",
            "em_revisao" => "em revisão",
            "resolvido" => "resolvido",
            _ => status
        };
    }
}

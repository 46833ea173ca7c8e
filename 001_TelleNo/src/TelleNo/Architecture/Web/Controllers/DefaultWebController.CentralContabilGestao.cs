/*
 * Serves the administration endpoints of the accounting centre. It reports which CLIENTE users are
 * marked as accounting users and which operator flags the session login has. A helper adds missing
 * autorizados rows for the session company and project. It also lets an administrator browse a
 * connection, inspect procedures and save the data-source configuration. Four of the five
 * endpoints first call PodeConfigurarFonteDadosCentralContabil and answer 403 on refusal. Reads
 * and writes of the stored configuration, user selection and company list run inside
 * PdfAnalysisStoreLock, so they are serialised against each other. Connections are always matched
 * against ConexoesCentralContabil by trimmed name and connection user, ignoring case.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Returns the permission flags of the session login. Only when the login may configure, it
        /// also lists the CLIENTE users, each with a selecionado flag saying whether its login is
        /// in the stored set of accounting users. If the listing fails, the error is logged and the
        /// response still goes out with an empty list, so the screen loads even when the user
        /// source fails.
        /// </summary>
        [HttpGet]
        public IActionResult ConfiguracaoUsuariosContabeisCentralContabil()
        {
            var login = Session("login");
            bool podeConfigurar = PodeConfigurarFonteDadosCentralContabil();
            HashSet<string> selecionados;
            // The stored selection is read under the shared lock so it is never observed halfway
            // through a write made inside the same lock.
            lock (PdfAnalysisStoreLock)
                selecionados = LerUsuariosContabeisCentralContabil();

            var usuarios = new List<object>();
            if (podeConfigurar)
            {
                try
                {
                    // Tuples are read by position: Item1 is the login, Item2 the name and Item3
                    // the company. Only entries whose company equals CLIENTE in any casing are
                    // offered.
                    usuarios = UsuariosCentralContabil("")
                        .Where(item => string.Equals(item.Item3, "CLIENTE", StringComparison.OrdinalIgnoreCase))
                        .Select(item => new
                        {
                            login = item.Item1,
                            nome = item.Item2,
                            empresa = item.Item3,
                            selecionado = selecionados.Contains(item.Item1)
                        })
                        .ToList<object>();
                }
                catch (Exception ex)
                {
                    // The failure is only logged; usuarios stays the empty list created above.
                    grava_log("Indicadores Empresariais - listar usuários contábeis", ex.Message, login, 0);
                }
            }

            // The three management flags all mirror podeConfigurar. operadorContabil is also true
            // for any login OperadorCentralContabil accepts. ehAdministradorGeral compares the
            // trimmed login with master ignoring case, so a null login gives false.
            return Ok(new
            {
                podeConfigurar,
                operadorContabil = podeConfigurar || OperadorCentralContabil(login),
                podeGerenciarTodosCalculos = podeConfigurar,
                podeAtualizarFluxoCaixa = podeConfigurar,
                ehAdministradorGeral = string.Equals((login ?? "").Trim(), "master", StringComparison.OrdinalIgnoreCase),
                usuarios
            });
        }

        /// <summary>
        /// Decides whether a login may operate. A blank login is refused, and a user-accounting
        /// manager is accepted at once. Anyone else is accepted unless UsuarioFinalCentralContabil
        /// reports the trimmed login as a final user.
        /// </summary>
        private bool OperadorCentralContabil(string usuario)
        {
            if (string.IsNullOrWhiteSpace(usuario))
                return false;

            // Quem configura usuários contábeis é administrador e também pode operar.
            if (PodeGerenciarUsuariosContabeisCentralContabil())
                return true;

            // Lookup of final users is done under the store lock, like every other read of that
            // store in this file.
            lock (PdfAnalysisStoreLock)
                return !UsuarioFinalCentralContabil(usuario.Trim());
        }

        /// <summary>
        /// Normalises an access record's role to contabil or final. An explicit Papel is trimmed
        /// and lower-cased, so " Contabil " counts as contabil. Any other value, empty included,
        /// falls through to inference from the permission flags. Example: empty Papel with
        /// EditarNotas false and Reprocessar true gives contabil. A null acesso gives final.
        /// </summary>
        private static string PapelAcessoCentralContabil(PdfDocumentAccess acesso)
        {
            var papel = (acesso?.Papel ?? "").Trim().ToLowerInvariant();
            if (papel == "contabil" || papel == "final")
                return papel;

            // Sem papel definido, o acesso é deduzido das permissões de operação:
            // quem não edita notas, não reprocessa e não gera apresentação é cliente final.
            return acesso == null || (!acesso.EditarNotas && !acesso.Reprocessar && !acesso.GerarApresentacao)
                ? "final"
                : "contabil";
        }

        /// <summary>
        /// Makes sure each login has a row in autorizados for the session company and current
        /// project, inserting only the missing ones. All checks and inserts share one transaction
        /// committed after the loop. If an exception escapes, the transaction is disposed without
        /// commit and rolled back, so either every missing row is added or none is.
        /// </summary>
        private void GarantirAcessoAoProjetoCentralContabil(IEnumerable<string> logins)
        {
            var empresa = (Session("lempresa") ?? "").Trim();
            var projeto = ProjetoCentralContabil();
            // Fails before any connection is opened when either part of the key is blank.
            if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(projeto))
                throw new InvalidOperationException("Empresa ou projeto de Indicadores Empresariais não identificado.");

            using var conexao = new SQLiteConnection(fconexaoup());
            conexao.Open();
            using var transacao = conexao.BeginTransaction();
            foreach (var login in logins)
            {
                using (var consulta = conexao.CreateCommand())
                {
                    consulta.Transaction = transacao;
                    consulta.CommandText = @"SELECT COUNT(*) FROM autorizados
                                  WHERE usuario=@usuario AND empresa=@empresa AND projeto=@projeto";
                    consulta.Parameters.AddWithValue("@usuario", login);
                    consulta.Parameters.AddWithValue("@empresa", empresa);
                    consulta.Parameters.AddWithValue("@projeto", projeto);
                    // A count above zero means the row already exists. A login repeated in the
                    // input is inserted only once, because the first insert is visible to the
                    // later check inside the same transaction.
                    if (Convert.ToInt32(consulta.ExecuteScalar()) > 0)
                        continue;
                }

                using var autorizar = conexao.CreateCommand();
                autorizar.Transaction = transacao;
                autorizar.CommandText = @"INSERT INTO autorizados (usuario, projeto, empresa)
                                   VALUES (@usuario,@projeto,@empresa)";
                autorizar.Parameters.AddWithValue("@usuario", login);
                autorizar.Parameters.AddWithValue("@projeto", projeto);
                autorizar.Parameters.AddWithValue("@empresa", empresa);
                autorizar.ExecuteNonQuery();
            }
            // Commit happens only after every login has been processed.
            transacao.Commit();
        }

        /// <summary>
        /// Returns what the configuration editor needs: the global settings, each per-company
        /// override, the companies, the registered connections, the ERP choices and the default
        /// Alterdata plan query. An empty Erp is reported as alterdata. A null override dictionary
        /// yields no overrides, and null fields inside an override become empty strings or blank
        /// source objects, so the client gets one shape.
        /// </summary>
        [HttpGet]
        public IActionResult ConfiguracaoFonteDadosCentralContabil()
        {
            // Both this read endpoint and the save below require configuration rights.
            if (!PodeConfigurarFonteDadosCentralContabil())
                return StatusCode(403, "Somente o administrador pode configurar a fonte de dados.");

            CentralContabilFonteDadosConfiguracao config;
            List<CentralContabilEmpresa> empresas;
            // Configuration and company list are read together under the lock so the pair comes
            // from one consistent moment.
            lock (PdfAnalysisStoreLock)
            {
                config = LerFonteDadosCentralContabil();
                empresas = LerEmpresasCentralContabil();
            }

            var fontesDisponiveis = ConexoesCentralContabil();
            return Ok(new
            {
                configuracao = new
                {
                    conexao = config.Conexao,
                    usuarioConexao = config.UsuarioConexao,
                    erp = string.IsNullOrWhiteSpace(config.Erp) ? "alterdata" : config.Erp,
                    query = config.Query,
                    queryPeriodos = config.QueryPeriodos,
                    querySaldos = config.QuerySaldos,
                    fontePlano = config.FontePlano,
                    fontePeriodos = config.FontePeriodos,
                    fonteSaldos = config.FonteSaldos
                },
                configuracoesEmpresas = (config.ConfiguracoesPorEmpresa ?? new Dictionary<string, CentralContabilFonteDadosConfiguracao>())
                    .Select(item => new
                    {
                        empresaId = item.Key,
                        conexao = item.Value?.Conexao ?? "",
                        usuarioConexao = item.Value?.UsuarioConexao ?? "",
                        erp = string.IsNullOrWhiteSpace(item.Value?.Erp) ? "alterdata" : item.Value.Erp,
                        query = item.Value?.Query ?? "",
                        queryPeriodos = item.Value?.QueryPeriodos ?? "",
                        querySaldos = item.Value?.QuerySaldos ?? "",
                        fontePlano = item.Value?.FontePlano ?? new CentralContabilFonteConsultaConfiguracao(),
                        fontePeriodos = item.Value?.FontePeriodos ?? new CentralContabilFonteConsultaConfiguracao(),
                        fonteSaldos = item.Value?.FonteSaldos ?? new CentralContabilFonteConsultaConfiguracao()
                    }),
                empresas = empresas.Select(item => new { id = item.Id, nome = item.Nome }),
                conexoes = fontesDisponiveis.Select(item => new
                {
                    nome = item.Nome,
                    tipo = item.Tipo,
                    usuario = item.Usuario
                }),
                erps = new[]
                {
                    new { id = "alterdata", nome = "Alterdata" },
                    new { id = "protheus", nome = "TOTVS Protheus" },
                    new { id = "outros", nome = "Outros" }
                },
                queryPlanoPadrao = QueryAlterdataPlanoContasCentralContabil()
            });
        }

        /// <summary>
        /// Suggests Protheus queries for plano, períodos and saldos built for the type of the
        /// chosen connection, along with the dialect name. Any InvalidOperationException raised
        /// while building them becomes a 400 carrying its message.
        /// </summary>
        [HttpGet]
        public IActionResult SugestaoQueriesProtheusCentralContabil(string conexao, string usuarioConexao = "")
        {
            if (!PodeConfigurarFonteDadosCentralContabil())
                return StatusCode(403, "Somente o administrador pode obter sugestões da fonte de dados.");

            var nome = (conexao ?? "").Trim();
            var usuario = (usuarioConexao ?? "").Trim();
            var selecionada = ConexoesCentralContabil()
                .FirstOrDefault(item =>
                    string.Equals(item.Nome, nome, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Usuario, usuario, StringComparison.OrdinalIgnoreCase));
            // A blank Nome on the match means no registered connection had this name and user.
            if (string.IsNullOrWhiteSpace(selecionada.Nome))
                return BadRequest("Selecione uma conexão cadastrada antes de sugerir as queries.");

            try
            {
                var dialeto = NomeDialetoFonteCentralContabil(selecionada.Tipo);
                return Ok(new
                {
                    tipo = selecionada.Tipo,
                    dialeto,
                    queryPlano = QueryProtheusPlanoContasCentralContabil(selecionada.Tipo),
                    queryPeriodos = QueryProtheusPeriodosCentralContabil(selecionada.Tipo),
                    querySaldos = QueryProtheusSaldosCentralContabil(selecionada.Tipo)
                });
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Lists the user-defined stored procedures of a registered SQL Server connection for the
        /// procedure picker, capped at 2000 names.
        /// </summary>
        [HttpGet]
        public IActionResult ProceduresFonteDadosCentralContabil(string conexao, string usuarioConexao = "")
        {
            if (!PodeConfigurarFonteDadosCentralContabil())
                return StatusCode(403, "Somente o administrador pode consultar procedures.");

            var selecionada = ConexoesCentralContabil()
                .FirstOrDefault(item =>
                    string.Equals(item.Nome, (conexao ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Usuario, (usuarioConexao ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(selecionada.Nome))
                return BadRequest("Selecione uma conexão cadastrada.");
            // Only connections whose trimmed type is sql, in any casing, are browsed, since the
            // catalog query below uses SQL Server system views.
            if (!string.Equals(selecionada.Tipo?.Trim(), "sql", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A seleção assistida de procedures está disponível para conexões SQL Server.");

            try
            {
                // The other controller is created only to run ExecutarQueryFonteAgente and is
                // given this request's ControllerContext.
                var controller = new MyBI_AIController(null) { ControllerContext = ControllerContext };
                // is_ms_shipped = 0 drops system procedures. QUOTENAME brackets schema and name,
                // producing [schema].[name], a form the procedure-name pattern in
                // CamposProcedureFonteDadosCentralContabil accepts.
                const string sql = @"SELECT QUOTENAME(SCHEMA_NAME(schema_id)) + '.' + QUOTENAME(name) AS PROCEDURE_NAME
FROM sys.procedures
WHERE is_ms_shipped = 0
ORDER BY SCHEMA_NAME(schema_id), name";
                // The session company is passed trimmed; a missing session value becomes an empty
                // string.
                var tabela = controller.ExecutarQueryFonteAgente(
                    selecionada.Nome,
                    sql,
                    (Session("lempresa") ?? "").Trim(),
                    15,
                    selecionada.Usuario);
                // Blank names are dropped before Take, so the 2000 cap counts only usable entries,
                // kept in the schema and name order of the query.
                var procedures = tabela.Rows.Cast<DataRow>()
                    .Select(row => (row["PROCEDURE_NAME"]?.ToString() ?? "").Trim())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Take(2000)
                    .ToList();
                return Ok(new { procedures });
            }
            catch (Exception ex)
            {
                // The detailed error goes only to the log, with the connection name in the user
                // slot; the response carries a fixed message.
                grava_log("Indicadores Empresariais - listar procedures", ex.Message, selecionada.Nome, 0);
                return BadRequest("Não foi possível listar as procedures dessa conexão.");
            }
        }

        /// <summary>
        /// Describes the first result set and the parameters of one procedure so the administrator
        /// can map fields. The name is checked against an identifier pattern, then embedded in two
        /// metadata queries run through the agent. Each set of rows becomes a name and type list
        /// with blank names dropped.
        /// </summary>
        [HttpGet]
        public IActionResult CamposProcedureFonteDadosCentralContabil(string conexao, string usuarioConexao, string procedure)
        {
            if (!PodeConfigurarFonteDadosCentralContabil())
                return StatusCode(403, "Somente o administrador pode consultar procedures.");

            var selecionada = ConexoesCentralContabil()
                .FirstOrDefault(item =>
                    string.Equals(item.Nome, (conexao ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Usuario, (usuarioConexao ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(selecionada.Nome))
                return BadRequest("Selecione uma conexão cadastrada.");
            if (!string.Equals(selecionada.Tipo?.Trim(), "sql", StringComparison.OrdinalIgnoreCase))
                return BadRequest("A leitura assistida dos campos está disponível para conexões SQL Server.");

            var nomeProcedure = (procedure ?? "").Trim();
            // Accepts one or two dot-separated parts. Each part is either a bracketed name with no
            // ] inside, or a bare identifier that starts with a letter or underscore and continues
            // with letters, digits, _, $, # or @. Examples: dbo.sp_Saldo and [dbo].[Saldo Mensal]
            // pass, while dbo.a.b and 1proc are refused.
            if (!Regex.IsMatch(nomeProcedure, @"^(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*)(?:\.(?:\[[^\]]+\]|[\p{L}_][\p{L}\p{N}_$#@]*))?$"))
                return BadRequest("Selecione uma procedure válida.");

            // Quotes are doubled because the name is placed inside an N'...' literal for
            // OBJECT_ID, and the bracketed form of the pattern lets a quote through, as in
            // [O'Brien].
            var argumentoProcedure = nomeProcedure.Replace("'", "''");
            try
            {
                var controller = new MyBI_AIController(null) { ControllerContext = ControllerContext };
                // error_number IS NULL drops the row SQL Server returns when it cannot describe
                // the result, which is why the failure message below points at dynamic SQL and
                // temporary tables. Columns come back in result order.
                string sqlResultado = $@"SELECT name AS FIELD_NAME, system_type_name AS FIELD_TYPE
FROM sys.dm_exec_describe_first_result_set_for_object(OBJECT_ID(N'{argumentoProcedure}'), 0)
WHERE is_hidden = 0 AND error_number IS NULL AND name IS NOT NULL
ORDER BY column_ordinal";
                // In sys.parameters, parameter_id 0 is a function's return value, so > 0 keeps
                // only declared parameters, in declaration order.
                string sqlParametros = $@"SELECT name AS PARAMETER_NAME, TYPE_NAME(user_type_id) AS PARAMETER_TYPE
FROM sys.parameters
WHERE object_id = OBJECT_ID(N'{argumentoProcedure}') AND parameter_id > 0
ORDER BY parameter_id";
                var empresa = (Session("lempresa") ?? "").Trim();
                // The two queries run one after the other; a failure in either lands in the catch
                // and yields the same 400.
                var campos = controller.ExecutarQueryFonteAgente(
                    selecionada.Nome, sqlResultado, empresa, 15, selecionada.Usuario);
                var parametros = controller.ExecutarQueryFonteAgente(
                    selecionada.Nome, sqlParametros, empresa, 15, selecionada.Usuario);

                var colunas = campos.Rows.Cast<DataRow>()
                    .Select(row => new
                    {
                        nome = (row["FIELD_NAME"]?.ToString() ?? "").Trim(),
                        tipo = (row["FIELD_TYPE"]?.ToString() ?? "").Trim()
                    })
                    .Where(item => !string.IsNullOrWhiteSpace(item.nome))
                    .ToList();
                var listaParametros = parametros.Rows.Cast<DataRow>()
                    .Select(row => new
                    {
                        nome = (row["PARAMETER_NAME"]?.ToString() ?? "").Trim(),
                        tipo = (row["PARAMETER_TYPE"]?.ToString() ?? "").Trim()
                    })
                    .Where(item => !string.IsNullOrWhiteSpace(item.nome))
                    .ToList();
                return Ok(new { colunas, parametros = listaParametros });
            }
            catch (Exception ex)
            {
                // The procedure name is logged in the user slot so the failing object can be
                // traced.
                grava_log("Indicadores Empresariais - campos procedure", ex.Message, nomeProcedure, 0);
                return BadRequest("Não foi possível identificar os campos retornados pela procedure. Procedures com SQL dinâmico ou tabelas temporárias podem exigir uma consulta SQL intermediária.");
            }
        }

        /// <summary>
        /// Validates and stores a data-source configuration, either as the global default or as
        /// overrides for chosen companies. Input is trimmed and normalised, then checked in this
        /// order: connection, ERP, then per-source queries or procedures, required fields, length
        /// cap, registered connection and SQL Server for procedures. The write reads the
        /// configuration afresh under the lock, so changes saved meanwhile are kept.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarConfiguracaoFonteDadosCentralContabil([FromBody] CentralContabilFonteDadosConfiguracao request)
        {
            if (!PodeConfigurarFonteDadosCentralContabil())
                return StatusCode(403, "Somente o administrador pode configurar a fonte de dados.");

            var conexao = (request?.Conexao ?? "").Trim();
            var usuarioConexao = (request?.UsuarioConexao ?? "").Trim();
            // Lower-casing here lets Protheus or ALTERDATA pass the ERP check below.
            var erp = (request?.Erp ?? "").Trim().ToLowerInvariant();
            var query = (request?.Query ?? "").Trim();
            var queryPeriodos = (request?.QueryPeriodos ?? "").Trim();
            var querySaldos = (request?.QuerySaldos ?? "").Trim();
            var fontePlano = CopiarFonteConsultaCentralContabil(request?.FontePlano);
            var fontePeriodos = CopiarFonteConsultaCentralContabil(request?.FontePeriodos);
            var fonteSaldos = CopiarFonteConsultaCentralContabil(request?.FonteSaldos);
            // Company ids are trimmed and deduplicated ignoring case, keeping the first spelling.
            // Example: ["A1", " a1 ", ""] becomes ["A1"]. An empty result means the save is
            // global.
            var empresasSelecionadas = (request?.EmpresasIds ?? new List<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (string.IsNullOrWhiteSpace(conexao))
                return BadRequest("Selecione uma conexão.");
            if (erp != "alterdata" && erp != "protheus" && erp != "outros")
                return BadRequest("Selecione um ERP válido.");
            // Alterdata needs no queries. For the other ERPs, each source needs either procedure
            // mode or a non-empty query. Example: protheus with the plano in procedure mode and a
            // blank query passes, provided queryPeriodos and querySaldos are filled.
            if (erp != "alterdata" &&
                ((!UsaProcedureCentralContabil(fontePlano) && string.IsNullOrWhiteSpace(query)) ||
                 (!UsaProcedureCentralContabil(fontePeriodos) && string.IsNullOrWhiteSpace(queryPeriodos)) ||
                 (!UsaProcedureCentralContabil(fonteSaldos) && string.IsNullOrWhiteSpace(querySaldos))))
            {
                return BadRequest("Informe as consultas do plano de contas, períodos e saldos mensais.");
            }

            if (erp != "alterdata")
            {
                var fontes = new[] { fontePlano, fontePeriodos, fonteSaldos };
                // A source in procedure mode must name its procedure.
                if (fontes.Any(item => UsaProcedureCentralContabil(item) && string.IsNullOrWhiteSpace(item.Procedure)))
                    return BadRequest("Selecione a procedure em cada origem configurada nesse modo.");
            }

            // FonteTemCamposProcedure checks the required field names for each source: ten for the
            // plano, ANOMES for periods, and account, period, credit, debit and value for
            // balances.
            if (erp != "alterdata" &&
                !FonteTemCamposProcedure(fontePlano, new[]
                {
                    "EMPRESA_ID", "EMPRESA", "PLANO_ID", "CONTA_ID", "CLASSIFICACAO",
                    "CLASSIFICACAO_PAI", "NIVEL", "CONTA", "TIPO_CONTA", "NATUREZA_CONTA"
                }))
            {
                return BadRequest("Mapeie todos os campos obrigatórios retornados pela procedure do plano de contas.");
            }
            if (erp != "alterdata" && !FonteTemCamposProcedure(fontePeriodos, new[] { "ANOMES" }))
                return BadRequest("Mapeie o campo ANOMES retornado pela procedure de períodos.");
            if (erp != "alterdata" && !FonteTemCamposProcedure(fonteSaldos,
                    new[] { "CONTA_ID", "ANOMES", "CREDITO", "DEBITO", "VALOR" }))
            {
                return BadRequest("Mapeie todos os campos obrigatórios retornados pela procedure de saldos.");
            }

            // The cap applies to each query separately. Three queries of 400000 characters pass,
            // while a single one of 500001 is refused.
            if (query.Length > 500000 || queryPeriodos.Length > 500000 || querySaldos.Length > 500000)
                return BadRequest("Cada consulta deve ter no máximo 500 mil caracteres.");

            // Only a connection that ConexoesCentralContabil returns for this name and user can be
            // saved; its Tipo drives the next check.
            var fonteSelecionada = ConexoesCentralContabil()
                .FirstOrDefault(item =>
                    string.Equals(item.Nome, conexao, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Usuario, usuarioConexao, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(fonteSelecionada.Nome))
                return BadRequest("A conexão selecionada não está disponível para esta empresa.");
            // For a non-Alterdata ERP with at least one source in procedure mode, the connection
            // type must be sql.
            if (erp != "alterdata" &&
                new[] { fontePlano, fontePeriodos, fonteSaldos }.Any(UsaProcedureCentralContabil) &&
                !string.Equals(fonteSelecionada.Tipo?.Trim(), "sql", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest("A execução de procedures está disponível para conexões SQL Server.");
            }

            // Built from the normalised values; EmpresasIds and UsarConfiguracaoGeral are not
            // copied into the stored object.
            var novaConfiguracao = new CentralContabilFonteDadosConfiguracao
            {
                Conexao = conexao,
                UsuarioConexao = usuarioConexao,
                Erp = erp,
                Query = query,
                QueryPeriodos = queryPeriodos,
                QuerySaldos = querySaldos,
                FontePlano = fontePlano,
                FontePeriodos = fontePeriodos,
                FonteSaldos = fonteSaldos
            };
            lock (PdfAnalysisStoreLock)
            {
                var atual = LerFonteDadosCentralContabil();
                // A case-insensitive dictionary is created only when none exists. A loaded one
                // keeps whatever comparer it came with, which is why keys are searched ignoring
                // case below instead of being indexed directly.
                atual.ConfiguracoesPorEmpresa = atual.ConfiguracoesPorEmpresa
                    ?? new Dictionary<string, CentralContabilFonteDadosConfiguracao>(StringComparer.OrdinalIgnoreCase);

                // Global save: the new configuration replaces the old one but inherits the
                // existing per-company overrides, so saving the default keeps every override.
                if (empresasSelecionadas.Count == 0)
                {
                    novaConfiguracao.ConfiguracoesPorEmpresa = atual.ConfiguracoesPorEmpresa;
                    atual = novaConfiguracao;
                }
                else
                {
                    var empresasValidas = LerEmpresasCentralContabil()
                        .Select(item => item.Id)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Validation runs before any change, so one unknown id rejects the whole
                    // request and nothing is saved.
                    if (empresasSelecionadas.Any(item => !empresasValidas.Contains(item)))
                        return BadRequest("Uma das empresas selecionadas não está disponível.");

                    foreach (var empresaId in empresasSelecionadas)
                    {
                        // Finds the stored key whatever its casing, so an existing emp1 is found
                        // when EMP1 arrives.
                        var chaveEmpresa = atual.ConfiguracoesPorEmpresa.Keys
                            .FirstOrDefault(item => string.Equals(item, empresaId, StringComparison.OrdinalIgnoreCase));
                        // Companies sent with UsarConfiguracaoGeral fall back to the global
                        // configuration: any override is removed and nothing new is stored for
                        // them.
                        if (request?.UsarConfiguracaoGeral == true)
                        {
                            if (chaveEmpresa != null)
                                atual.ConfiguracoesPorEmpresa.Remove(chaveEmpresa);
                            continue;
                        }
                        // Removing the old key first stops a differently cased key from staying
                        // beside the new entry when the dictionary compares case-sensitively.
                        if (chaveEmpresa != null)
                            atual.ConfiguracoesPorEmpresa.Remove(chaveEmpresa);
                        // The entry is stored under the trimmed id as the request spelled it.
                        atual.ConfiguracoesPorEmpresa[empresaId] =
                            CopiarConfiguracaoFonteDadosCentralContabil(novaConfiguracao);
                    }
                }
                // Saved inside the lock, so the read, change and write form one step against other
                // locked users of the store.
                SalvarFonteDadosCentralContabil(atual);
            }
            // escopo is todas for a global save and empresas otherwise; quantidadeEmpresas counts
            // the deduplicated ids.
            return Ok(new
            {
                ok = true,
                escopo = empresasSelecionadas.Count == 0 ? "todas" : "empresas",
                quantidadeEmpresas = empresasSelecionadas.Count
            });
        }
    }
}

/*
 * Keeps ETL definitions as per-name keys in modulos.ini under the mpathr() directory, plus two SQL
 * texts per ETL in .memo files under a per-company intranet folder chosen by the "lempresa"
 * session value. CarregarETL and SalvarETL round-trip the same key set, and the comma-separated
 * "etls" key holds the list of known names that ConfiguracoesETL and ExcluirETL read and rewrite.
 * Other actions test a connection, build a CREATE TABLE from the extraction query's result
 * columns, drop and recreate the destination table, and schedule, enqueue, list or remove Hangfire
 * jobs whose recurring id is "etl-" plus the ETL name. Most actions catch every exception and
 * answer JSON with success false and the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Hangfire;
using Hangfire.Storage;
using BIWebIA.Hangfire_Jobs;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ConfiguracoesETLController : BaseController
    {
        private readonly IBackgroundJobClient _jobs;
        /// <summary>
        /// Used by ExcluirETL, SalvarAgendamento, PausarJob and RemoverJob to remove recurring jobs
        /// by id.
        /// </summary>
        private readonly IRecurringJobManager _recurring;
        /// <summary>
        /// Only written to when listing Hangfire jobs fails.
        /// </summary>
        private readonly ILogger<ConfiguracoesETLController> _logger;

        public ConfiguracoesETLController(
            IBackgroundJobClient jobs,
            IRecurringJobManager recurring,
            ILogger<ConfiguracoesETLController> logger)
        {
            _jobs = jobs;
            _recurring = recurring;
            _logger = logger;
        }

        /// <summary>
        /// The Where after Trim is needed because RemoveEmptyEntries keeps whitespace-only pieces;
        /// for example "a, ,b," yields ["a","b"].
        /// </summary>
        public IActionResult ConfiguracoesETL()
        {
            // 1) Lê do modulos.ini os nomes de todas as ETLs (etls=)
            string etlsStr = read(mpathr() + @"\modulos.ini", "etls", "");

            // 2) Converte em List<string>, trimando e tirando vazios
            List<string> etlList = etlsStr
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Where(e => e.Length > 0)
                .ToList();

            // 3) Passa para a View via ViewBag
            ViewBag.ETLs = etlList;
            return View();
        }

        // GET /ConfiguracoesETL/CarregarETL?nome=…
        [HttpGet]
        public IActionResult CarregarETL(string nome)
        {
            try
            {
                var iniPath = mpathr() + @"\modulos.ini";

                // Each value comes from the key "{nome}_suffix", so nome "vendas" reads
                // "vendas_tabela_etl" for NomeTabela. Suffixes do not follow property names (Lotes
                // uses "_cemacem", FormatoData uses "_ingles"), so a new field must use the same
                // suffix here and in SalvarETL. Flags are kept as the strings "True"/"False", and
                // an absent key falls back to the default shown, such as "manual" and "02:00" for
                // the schedule.
                var dados = new ETLDados
                {
                    Nome = nome,
                    StrOrigem = read(iniPath, $"{nome}_etls", ""),
                    TipoOrigem = read(iniPath, $"{nome}_tipo_etls", "SQL"),
                    StrDestino = read(iniPath, $"{nome}_conexao_etl", ""),
                    TipoDestino = read(iniPath, $"{nome}_tipo_conexao_etl", "SQL"),
                    NomeTabela = read(iniPath, $"{nome}_tabela_etl", ""),
                    QueryDeletar = read(iniPath, $"{nome}_query_deletar", ""),
                    NaoGerarBD = read(iniPath, $"{nome}_txtetl", "False"),
                    ManterDados = read(iniPath, $"{nome}_manteretl", "False"),
                    Lotes = read(iniPath, $"{nome}_cemacem", "False"),
                    Oracle = read(iniPath, $"{nome}_oracle", "False"),
                    FormatoData = read(iniPath, $"{nome}_ingles", ""),
                    CamposData = read(iniPath, $"{nome}_camposdata", ""),
                    NomesNumericos = read(iniPath, $"{nome}_nomesnumericos", "decimal,numeric,int,double"),
                    // NOVOS CAMPOS
                    EmailLog = read(iniPath, $"{nome}_emaillog", ""),
                    TituloEmail = read(iniPath, $"{nome}_tituloemail", ""),
                    // Campos Hangfire
                    Cron = read(iniPath, $"{nome}_cron", ""),
                    TipoRecorrencia = read(iniPath, $"{nome}_cron_tipo", "manual"),
                    HoraExecucao = read(iniPath, $"{nome}_cron_hora", "02:00"),
                    IntervaloMin = read(iniPath, $"{nome}_cron_intervalo", "30"),
                    DiaSemana = read(iniPath, $"{nome}_cron_diasemana", "1"),
                    DiaMes = read(iniPath, $"{nome}_cron_diames", "1")
                };

                // Carrega os .memo do diretório relativo
                string query1 = LerMemo(nome, $"{nome}_etl.memo");
                // An absent memo file gives an empty string. A name that would resolve outside the
                // intranet folder makes LerMemo throw, which the catch turns into success false.
                dados.QueryExtracao = query1;

                string query2 = LerMemo(nome, $"{nome}_txtquery.memo");
                dados.QueryCreate = query2;

                return Json(new { success = true, dados });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }
        // POST /ConfiguracoesETL/SalvarETL
        [HttpPost]
        public IActionResult SalvarETL([FromBody] ETLDados d)
        {
            try
            {
                // validação básica
                if (string.IsNullOrWhiteSpace(d.NomeTabela))
                    return Json(new { success = false, message = "Nome da tabela é obrigatório." });

                // The text is lowercased and leading whitespace is trimmed, so "  WHERE ativo = 0"
                // passes while "id = 1" is rejected. The word check is a plain substring match, so
                // "where nome = 'deleted'" is also rejected.
                if (!string.IsNullOrWhiteSpace(d.QueryDeletar))
                {
                    var where = d.QueryDeletar.ToLower();
                    if (!where.TrimStart().StartsWith("where"))
                        return Json(new { success = false, message = "WHERE exigido na query de deleção." });

                    if (where.Contains("delete") || where.Contains("insert"))
                        return Json(new { success = false, message = "Comandos DELETE/INSERT não são permitidos no campo WHERE." });
                }

                // grava no ini
                var ini = mpathr() + @"\modulos.ini";
                // Every field is written as its own key, with the same suffixes CarregarETL reads.
                // d.Nome is not checked, so an empty name writes keys that begin with the suffix
                // itself.
                write(ini, $"{d.Nome}_etls", d.StrOrigem, mpathr(), "", "");
                write(ini, $"{d.Nome}_tipo_etls", d.TipoOrigem, mpathr(), "", "");
                write(ini, $"{d.Nome}_conexao_etl", d.StrDestino, mpathr(), "", "");
                write(ini, $"{d.Nome}_tipo_conexao_etl", d.TipoDestino, mpathr(), "", "");
                write(ini, $"{d.Nome}_tabela_etl", d.NomeTabela, mpathr(), "", "");
                write(ini, $"{d.Nome}_query_deletar", d.QueryDeletar, mpathr(), "", "");
                write(ini, $"{d.Nome}_txtetl", d.NaoGerarBD, mpathr(), "", "");
                write(ini, $"{d.Nome}_manteretl", d.ManterDados, mpathr(), "", "");
                write(ini, $"{d.Nome}_cemacem", d.Lotes, mpathr(), "", "");
                write(ini, $"{d.Nome}_oracle", d.Oracle, mpathr(), "", "");
                write(ini, $"{d.Nome}_ingles", d.FormatoData, mpathr(), "", "");
                write(ini, $"{d.Nome}_camposdata", d.CamposData, mpathr(), "", "");
                write(ini, $"{d.Nome}_nomesnumericos", d.NomesNumericos, mpathr(), "", "");
                write(ini, $"{d.Nome}_emaillog", d.EmailLog, mpathr(), "", "");
                write(ini, $"{d.Nome}_tituloemail", d.TituloEmail, mpathr(), "", "");
                // NOVO – Hangfire
                write(ini, $"{d.Nome}_cron", d.Cron, mpathr(), "", "");
                // The schedule fields are only stored here; no Hangfire job is created or changed
                // until SalvarAgendamento runs.
                write(ini, $"{d.Nome}_cron_tipo", d.TipoRecorrencia, mpathr(), "", "");
                write(ini, $"{d.Nome}_cron_hora", d.HoraExecucao, mpathr(), "", "");
                write(ini, $"{d.Nome}_cron_intervalo", d.IntervaloMin, mpathr(), "", "");
                write(ini, $"{d.Nome}_cron_diasemana", d.DiaSemana, mpathr(), "", "");
                write(ini, $"{d.Nome}_cron_diames", d.DiaMes, mpathr(), "", "");

                // adiciona em etls= se ainda não existir
                var etls = read(ini, "etls", "");
                // The comparison is exact and case-sensitive after trimming. With "etls=a,b",
                // saving "c" writes "a,b,c", while saving "a" leaves the key untouched.
                var list = etls.Split(',', StringSplitOptions.RemoveEmptyEntries)
                               .Select(e => e.Trim()).ToList();
                if (!list.Contains(d.Nome))
                {
                    list.Add(d.Nome);
                    write(ini, "etls", string.Join(",", list), mpathr(), "", "");
                }

                // salva queries em .memo
                GravarMemo(d.Nome, $"{d.Nome}_etl.memo", d.QueryExtracao);
                // Memo files are written after all ini keys. If a memo write throws, the ini
                // changes already made stay in place.
                GravarMemo(d.Nome, $"{d.Nome}_txtquery.memo", d.QueryCreate);

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Success only means oconexao returned without throwing; its result is not used.
        /// </summary>
        [HttpPost]
        public IActionResult TestarConexao([FromBody] TesteConexaoRequest req)
        {
            var tipo = req.Tipo;
            var stringConexao = req.StringConexao;

            try
            {
                // Tentativa real de abrir a conexão
                oconexao(stringConexao, tipo, "", false);

                return Json(new
                {
                    success = true,
                    message = "Teste com sucesso!"
                });
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    success = false,
                    message = $"Erro ao testar: {ex.Message}"
                });
            }
        }


        [HttpPost]
        public IActionResult GerarCreateTable([FromBody] ETLDados d)
        {
            try
            {
                // Runs the extraction query against the origin connection so the column types of
                // its result can drive the generated DDL.
                var dt = ExecutaSQLDataTable(d.QueryExtracao,
                                             d.StrOrigem, d.TipoOrigem, "", "", 0, null);
                if (dt == null) return Json(new { success = false, message = "Query não retornou resultado." });

                // The four base names are always appended, so they apply even when the user's list
                // omits them. Distinct drops repeats: "money, Int" becomes money, int, decimal,
                // numeric, double.
                var numericTypes = (d.NomesNumericos + ",decimal,numeric,int,double")
                                      .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                      .Select(t => t.Trim().ToLower())
                                      .Distinct()
                                      .ToArray();

                var cols = new System.Text.StringBuilder();
                foreach (DataColumn c in dt.Columns)
                {
                    // A separator is added before each column except the first.
                    if (cols.Length > 0) cols.Append(",\n");

                    // Produces the lowercased CLR type name, for example "system.int32",
                    // "system.decimal", "system.datetime" or "system.string".
                    var tipo = dt.Columns[c.ColumnName].DataType.ToString().ToLower();
                    string sqlTipo;

                    // Order matters because matching is by substring. "system.datetime" hits
                    // "date" first and becomes DATE. "system.double" becomes FLOAT, "system.int64"
                    // becomes INT, and "system.decimal" becomes NUMERIC(10,2). Types no name
                    // matches, such as "system.single" or "system.boolean", become VARCHAR(255).
                    if (tipo.Contains("date")) sqlTipo = "DATE";
                    else if (numericTypes.Any(t => tipo.Contains(t)))
                        sqlTipo = tipo.Contains("double") ? "FLOAT" :
                                  tipo.Contains("int") ? "INT" : "NUMERIC(10,2)";
                    else sqlTipo = "VARCHAR(255)";

                    // The column name is inserted exactly as the query returned it, with no
                    // quoting.
                    cols.Append($"  {c.ColumnName} {sqlTipo}");
                }

                // The statement is only returned to the client. RecriarTabela later runs whatever
                // QueryCreate the client sends back.
                var createSql = $"CREATE TABLE {d.NomeTabela} (\n{cols}\n)";
                return Json(new { success = true, create = createSql });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult RecriarTabela([FromBody] ETLDados d)
        {
            try
            {
                // DROP + CREATE simples (sem verificar existência – igual Delphi)
                // tenta remover - se não existir, ignora
                try { var rc0 = rodascalar("DROP TABLE " + d.NomeTabela, d.StrDestino, d.TipoDestino); } catch { }
                // The DROP's failure is swallowed so a missing table does not stop the run. The
                // CREATE runs only afterwards, so if it fails, an existing table is left dropped.
                var rc = rodascalar(d.QueryCreate, d.StrDestino, d.TipoDestino);
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        [HttpPost]
        public IActionResult ExcluirETL([FromBody] NomeRequest req)
        {
            try
            {
                var ini = mpathr() + @"\modulos.ini";
                var etls = read(ini, "etls", "");
                // Every entry equal to the name after trimming is removed. The name's other ini
                // keys and its memo files are left in place.
                var list = etls.Split(',', StringSplitOptions.RemoveEmptyEntries)
                               .Select(e => e.Trim())
                               .Where(e => e != req.Nome)
                               .ToList();
                write(ini, "etls", string.Join(",", list), mpathr(), "", "");

                // remover job Hangfire
                _recurring.RemoveIfExists($"etl-{req.Nome}");

                return Json(new { success = true });
            }
            catch (Exception ex) { return Json(new { success = false, message = ex.Message }); }
        }

        [HttpPost]
        public IActionResult SalvarAgendamento([FromBody] AgendamentoRequest req)
        {
            try
            {
                // Uses the same id format that ExcluirETL builds when it removes the job.
                var jobId = $"etl-{req.Nome}";

                // cron "" significa execução manual → apaga job existente
                if (string.IsNullOrWhiteSpace(req.Cron))
                {
                    // In this branch the "_cron" ini key is not updated, so it keeps whatever
                    // value it held before.
                    _recurring.RemoveIfExists(jobId);
                    return Json(new { success = true, message = "Job removido (execução manual)." });
                }

                // grava no ini
                var ini = mpathr() + @"\modulos.ini";
                // The cron is written before the job is registered. If AddOrUpdate throws, the ini
                // already holds the new value.
                write(ini, $"{req.Nome}_cron", req.Cron, mpathr(), "", "");

                // cria / atualiza job Hangfire
                RecurringJob.AddOrUpdate(
                    jobId,
                    () => EtlJobService.Executar(
                              req.Nome,
                              mpathr() + @"\modulos.ini",
                              Session("lempresa") ?? "",
                              mpathr()),
                    req.Cron,
                    new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /*  EXECUTAR AGORA  ------------------------------------------------------------*/
        [HttpPost]
        public IActionResult ExecutarAgora([FromBody] NomeRequest req)
        {
            try
            {
                // A one-off run with the same arguments as the recurring job. The Hangfire job id
                // is returned so the client can refer to it.
                var jobId = BackgroundJob.Enqueue(() =>
                    EtlJobService.Executar(
                        req.Nome,
                        mpathr() + @"\modulos.ini",
                        Session("lempresa") ?? "",
                        mpathr()));

                return Json(new { success = true, jobId });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = ex.Message });
            }
        }

        /*  LISTAR JOBS (somente do ETL selecionado)  ---------------------------------*/
        [HttpGet]
        public IActionResult ListarJobs(string nome)
        {
            try
            {
                using var conn = JobStorage.Current.GetConnection();
                var jobs = StorageConnectionExtensions.GetRecurringJobs(conn);

                // The prefix match is case-insensitive, so nome "venda" also lists "etl-vendas",
                // and an empty nome lists every "etl-" job. Only a last state of "failed" maps to
                // "error"; "succeeded", any other state and null all map to "idle".
                var etlJobs = jobs
                    .Where(j => j.Id.StartsWith("etl-" + nome, StringComparison.OrdinalIgnoreCase))
                    .Select(j => new
                    {
                        id = j.Id,
                        jobName = j.Id,
                        cron = j.Cron,
                        nextRun = j.NextExecution?.ToString("dd/MM/yyyy HH:mm") ?? "—",
                        status = j.LastJobState?.ToLower() == "succeeded" ? "idle"
                               : j.LastJobState?.ToLower() == "failed" ? "error"
                               : "idle"
                    })
                    .ToList();

                return Json(new { data = etlJobs });
            }
            catch (Exception ex)
            {
                // A failure is logged and returned as an empty list rather than an error flag, so
                // the client cannot tell it apart from having no jobs.
                _logger.LogWarning(ex, "Erro ao listar jobs Hangfire para {Nome}", nome);
                return Json(new { data = Array.Empty<object>() });
            }
        }

        /*  PAUSAR  -------------------------------------------------------------------*/
        [HttpPost]
        public IActionResult PausarJob([FromBody] IdRequest req)
        {
            try
            {
                // The recurring job is deleted rather than marked paused, so running it again on a
                // schedule requires saving it through SalvarAgendamento.
                _recurring.RemoveIfExists(req.Id);
                return Json(new { success = true });
            }
            catch (Exception ex) { return Json(new { success = false, message = ex.Message }); }
        }

        /*  REMOVER  ------------------------------------------------------------------*/
        [HttpPost]
        public IActionResult RemoverJob([FromBody] IdRequest req)
        {
            try
            {
                // Takes the full job id as listed by ListarJobs, unlike ExcluirETL, which builds
                // "etl-" plus the name.
                _recurring.RemoveIfExists(req.Id);
                return Json(new { success = true });
            }
            catch (Exception ex) { return Json(new { success = false, message = ex.Message }); }
        }

        private string LerMemo(string modulo, string arquivo)
        {
            // The path is mpathr()/company/intranet/modulo/arquivo. A null company session value
            // makes Path.Combine throw, and the calling action catches that.
            var path = Path.Combine(mpathr(), Session("lempresa"), "intranet", modulo, arquivo);
            // Rejects a modulo or arquivo that resolves outside the company's intranet folder,
            // such as one containing "..".
            if (!DentroDe(Path.Combine(mpathr(), Session("lempresa"), "intranet"), path))
                throw new InvalidOperationException("Caminho inválido.");
            return System.IO.File.Exists(path)
                   ? System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)
                   : "";
        }

        private void GravarMemo(string modulo, string arquivo, string conteudo)
        {
            var pasta = Path.Combine(mpathr(), Session("lempresa"), "intranet", modulo);
            var path = Path.Combine(pasta, arquivo);
            // The containment check runs before CreateDirectory, so no folder is created for a
            // rejected path.
            if (!DentroDe(Path.Combine(mpathr(), Session("lempresa"), "intranet"), path))
                throw new InvalidOperationException("Caminho inválido.");

            Directory.CreateDirectory(pasta);                  // cria se não existir
            // UTF8Encoding(false) writes no byte order mark. A null content produces an empty
            // file, which LerMemo reads back as "".
            System.IO.File.WriteAllText(path, conteudo ?? "", new System.Text.UTF8Encoding(false));
        }

        private static bool DentroDe(string baseDir, string path)
        {
            // A trailing separator is added so a sibling folder does not pass as a child: with
            // base "C:\r\intranet", the path "C:\r\intranet2\x" fails while "C:\r\intranet\x"
            // passes. The comparison ignores case.
            var b = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        // Dicionário campo → chave ini
        private static readonly Dictionary<string, Func<ETLDados, string>> _campos = new()
        {
            ["_etls"] = d => d.StrOrigem,
            ["_tipo_etls"] = d => d.TipoOrigem,
            ["_conexao_etl"] = d => d.StrDestino,
            ["_tipo_conexao_etl"] = d => d.TipoDestino,
            ["_tabela_etl"] = d => d.NomeTabela,
            ["_query_deletar"] = d => d.QueryDeletar,
            ["_txtetl"] = d => d.NaoGerarBD,
            ["_manteretl"] = d => d.ManterDados,
            ["_cemacem"] = d => d.Lotes,
            ["_oracle"] = d => d.Oracle,
            ["_ingles"] = d => d.FormatoData,
            ["_camposdata"] = d => d.CamposData,
            ["_nomesnumericos"] = d => d.NomesNumericos,
            ["_emaillog"] = d => d.EmailLog,
            ["_tituloemail"] = d => d.TituloEmail
            /* _cron NÃO entra aqui */
        };
    }
}

/*
 * Runs one ETL that is configured by name in an ini file. It runs the extraction SQL from a .memo
 * file against the source connection. Unless text output is selected, it then deletes from the
 * target table and inserts every row as a literal INSERT statement, with the delete and the
 * inserts in one transaction. A text log is built along the way and, if an address is configured,
 * mailed whatever the outcome. The shared IHttpContextAccessor gets a fresh context with its own
 * ctx id for the run; the outer finally clears that context and restores the previous one.
 */
using TelleNo.Architecture.Web.Controllers;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace BIWebIA.Hangfire_Jobs;

public class EtlJobService
{
    // ─────────────────────────────────────────────
    //  EXECUTA ETL — chamado pelo Hangfire (ou manualmente)
    // ─────────────────────────────────────────────
    public static async Task Executar(string nomeEtl, string iniPath, string lempresa, string pastaBase)
    {
        // Supplies the ini reads, the SQL execution and the connection and command factories used
        // below.
        var baseCtrl = new BaseController();

        // Hangfire executa em thread separada — sem IHttpContextAccessor populado
        // Solução: criar um HttpContext fake com um ctx único para este job
        var fakeCtxId  = Guid.NewGuid().ToString("N");
        var httpCtxAccessor = ProgramGlobal.ServiceProvider
            .GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
        // Saved so the outer finally can put it back after the run.
        var previousHttpContext = httpCtxAccessor.HttpContext;
        var fakeHttpCtx = new DefaultHttpContext();
        fakeHttpCtx.Items["ctx"] = fakeCtxId;
        httpCtxAccessor.HttpContext = fakeHttpCtx;

        try
        {
            // Seta as variáveis de contexto necessárias para conexões funcionarem fora do pipeline HTTP
            ContextManager.SetValue("lempresa", lempresa);

            // Lê parâmetros do .ini
            string sqlOrigem   = baseCtrl.read(iniPath, nomeEtl + "_etls",          "",    null);
            string tipoEtlOrigem= baseCtrl.read(iniPath, nomeEtl + "_tipo_etls",     "SQL", null);
            string connDestino = baseCtrl.read(iniPath, nomeEtl + "_conexao_etl",   "",    null);
            string tipoDestino = baseCtrl.read(iniPath, nomeEtl + "_tipo_conexao_etl","SQL",null);
            string nomeTabela  = baseCtrl.read(iniPath, nomeEtl + "_tabela_etl",    "",    null);
            string sqlDelete   = baseCtrl.read(iniPath, nomeEtl + "_query_deletar", "",    null);
            // Only a case-insensitive "true" turns a flag on; any other value, including a missing
            // one, leaves it false.
            bool   txtOutput   = baseCtrl.read(iniPath, nomeEtl + "_txtetl",    "False", null).ToLower()=="true";
            bool   manterRows  = baseCtrl.read(iniPath, nomeEtl + "_manteretl", "False", null).ToLower()=="true";
            bool   cemAcem     = baseCtrl.read(iniPath, nomeEtl + "_cemacem",   "False", null).ToLower()=="true";
            bool   oracle      = baseCtrl.read(iniPath, nomeEtl + "_oracle",    "False", null).ToLower()=="true";
            string formatoData = baseCtrl.read(iniPath, nomeEtl + "_ingles",    "", null);
            // Blank date-field entries are removed, but numeric names are not. Each numeric name
            // is later matched as a substring of the .NET type name, so a blank entry, such as one
            // left by a trailing comma, matches every type.
            string[] camposData = baseCtrl.read(iniPath, nomeEtl + "_camposdata","", null).Split(',', StringSplitOptions.RemoveEmptyEntries);
            string[] nomesNum  = baseCtrl.read(iniPath, nomeEtl + "_nomesnumericos","decimal,numeric,int,double", null).Split(',');
            string emailLog    = baseCtrl.read(iniPath, nomeEtl + "_emaillog",  "", null);
            string tituloEmail = baseCtrl.read(iniPath, nomeEtl + "_tituloemail","ETL "+nomeEtl+" — resultado", null);

            // The SQL path is pastaBase/lempresa/intranet/nomeEtl/nomeEtl_etl.memo; if the file is
            // missing, the extraction runs with an empty SQL string.
            string memoFile    = Path.Combine(pastaBase, lempresa, "intranet", nomeEtl, nomeEtl+"_etl.memo");
            string sqlExtracao = File.Exists(memoFile)
                ? File.ReadAllText(memoFile, Encoding.UTF8)
                : "";

            var log = new StringBuilder();
            log.AppendLine($"ETL: {nomeEtl}");
            log.AppendLine($"Início: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");

            try
            {
                // 1. Extrai
                var dt = baseCtrl.ExecutaSQLDataTable(sqlExtracao, sqlOrigem, tipoEtlOrigem, "", "", 0, null, "");
                // The outer catch below logs this error and rethrows it, so the job fails.
                if (dt == null) throw new InvalidOperationException("Query de extração não retornou dados.");
                log.AppendLine($"Linhas extraídas: {dt.Rows.Count}");

                // With text output on, no connection is opened and nothing is loaded; only the
                // extraction and the log happen.
                if (!txtOutput)
                {
                    // 2. Abre conexão destino
                    var conn = (IDbConnection)baseCtrl.oconexao(connDestino, tipoDestino);
                    try
                    {
                        conn.Open();
                        // Delete and inserts share one transaction, so a failed insert rolls the delete back too.
                        using var tx = conn.BeginTransaction();

                        // 3. Delete se necessário
                        if (!manterRows)
                        {
                            // Without a query_deletar value the whole table is emptied; otherwise
                            // the value is appended after the table name, so "WHERE ano = 1" gives
                            // "DELETE FROM t WHERE ano = 1".
                            string sqlDel = string.IsNullOrWhiteSpace(sqlDelete)
                                ? $"DELETE FROM {nomeTabela}"
                                : $"DELETE FROM {nomeTabela} {sqlDelete}";

                            var delCmd = (IDbCommand)baseCtrl.ocommand(sqlDel, conn, tipoDestino);
                            delCmd.Transaction = tx;
                            delCmd.ExecuteNonQuery();
                            delCmd.Dispose();
                            log.AppendLine($"Delete executado: {sqlDel}");
                        }

                        // 4. Insert por lote
                        await InserirLotes(dt, nomeTabela, conn, tx, tipoDestino, oracle, formatoData, camposData, nomesNum, cemAcem);
                        // The commit comes only after every insert has succeeded.
                        tx.Commit();
                        conn.Close();
                        log.AppendLine($"Inserção concluída: {dt.Rows.Count} linhas → {nomeTabela}");
                    }
                    finally
                    {
                        // Runs on failure too, so the connection is released even when Open, the
                        // delete or an insert throws.
                        conn.Dispose();
                    }
                }

                log.AppendLine($"Fim: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            }
            catch (Exception ex)
            {
                // The error is added to the log before rethrowing, so the mailed log shows it and
                // Hangfire still records the failure.
                log.AppendLine($"ERRO: {ex.Message}");
                throw;
            }
            finally
            {
                // 5. E-mail de log
                if (!string.IsNullOrWhiteSpace(emailLog))
                {
                    // Any email error is swallowed here, because an exception thrown from this
                    // finally would replace the ETL's own exception.
                    try { await EnviarLogEmail(emailLog, tituloEmail, log.ToString()); }
                    catch { /* not critical */ }
                }
            }
        }
        finally
        {
            ContextManager.ClearContext(fakeCtxId);
            httpCtxAccessor.HttpContext = previousHttpContext;
        }
    }

    // ─────────────────────────────────────────────
    //  INSERTS EM LOTES DE 100
    // ─────────────────────────────────────────────
    private static async Task InserirLotes(DataTable dt, string tabela, IDbConnection conn, IDbTransaction tx,
        string tipo, bool oracle, string formatoData, string[] camposData, string[] nomesNum, bool lotes)
    {
        // Column names are taken in DataTable order and used verbatim. Each row's values are built
        // in the same column order, so the two lists line up.
        var cols = string.Join(", ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        int total = dt.Rows.Count;
        int i = 0;

        while (i < total)
        {
            // With cemAcem set, rows go in batches of 100 with a 10 ms pause between them; for 250
            // rows, i takes the values 0, 100, 200 and then 300, which ends the loop. Otherwise
            // all rows go in one pass. Either way, each row is its own INSERT.
            var batch = dt.Rows.Cast<DataRow>().Skip(i).Take(lotes ? 100 : total).ToList();
            foreach (var row in batch)
            {
                string vals = string.Join(", ", from DataColumn c in dt.Columns
                    select ValorSql(row[c], c.DataType, c.ColumnName, camposData, nomesNum, formatoData, oracle));

                string sql = $"INSERT INTO {tabela} ({cols}) VALUES ({vals})";
                // A new BaseController is created for each row only to build the command; the
                // command is tied to the shared transaction.
                var cmd = (IDbCommand)new BaseController().ocommand(sql, conn, tipo);
                cmd.Transaction = tx;
                try { cmd.ExecuteNonQuery(); } finally { cmd.Dispose(); }
            }
            if (lotes) await Task.Delay(10);
            i += lotes ? 100 : total;
        }
    }

    private static string ValorSql(object val, Type tipoCol, string colName,
        string[] camposData, string[] nomesNum, string formatoData, bool oracle)
    {
        // Both a null value and DBNull become the SQL literal NULL.
        if (val == null || val == DBNull.Value) return "NULL";

        // A value is treated as a date when its column is named in camposData (trimmed,
        // case-insensitive) or when its type is DateTime. The date check is made before the
        // numeric one, so it wins.
        bool ehData    = camposData.Any(cd => cd.Trim().Equals(colName, StringComparison.OrdinalIgnoreCase))
                         || tipoCol == typeof(DateTime);
        // The match is by substring of the lowercased type name: Int32 gives "int32", which
        // contains "int", and Decimal matches "decimal"; String matches nothing in the default
        // list.
        bool ehNumeric = nomesNum.Any(n => tipoCol.Name.ToLower().Contains(n.Trim().ToLower()));

        if (ehData)
        {
            // Non-DateTime values in date columns are converted with Convert.ToDateTime, which
            // uses the current culture. By default the date is written as yyyy-MM-dd HH:mm:ss; for
            // Oracle the string is wrapped in TO_DATE with the matching mask.
            var dt = Convert.ToDateTime(val);
            var fmt = string.IsNullOrEmpty(formatoData) ? "yyyy-MM-dd HH:mm:ss" : formatoData;
            var dtStr = dt.ToString(fmt);
            // For Oracle, a configured formatoData goes to TO_DATE as is, so it must also be a
            // valid Oracle mask. The default uses the equivalent Oracle mask.
            var mascara = string.IsNullOrEmpty(formatoData) ? "YYYY-MM-DD HH24:MI:SS" : fmt;
            return oracle ? $"TO_DATE('{dtStr}','{mascara}')" : $"'{dtStr}'";
        }

        // Numeric values go unquoted, with any comma turned into a dot, so "12,5" becomes 12.5.
        if (ehNumeric) return val.ToString()?.Replace(',', '.') ?? "NULL";

        // Every other value is quoted, with single quotes doubled, so it's becomes 'it''s'.
        return "'" + val.ToString()?.Replace("'","''") + "'";
    }

    // ─────────────────────────────────────────────
    //  E-MAIL DE LOG
    // ─────────────────────────────────────────────
    private static async Task EnviarLogEmail(string para, string assunto, string corpo)
    {
        // The SMTP settings come from config.ini under mpathr(); the password and the server are
        // passed through decifrar first.
        var ba = new BaseController();
        string login    = ba.cread($"{ba.mpathr()}/config.ini", "elogin",    "", 0).Trim();
        string senha    = ba.decifrar(ba.cread($"{ba.mpathr()}/config.ini", "esenha", "", 0).Trim(), false, false, "").Trim();
        string servidor = ba.decifrar(ba.cread($"{ba.mpathr()}/config.ini", "eservidor", "", 0), false, false, "").Trim();
        string porta    = ba.cread($"{ba.mpathr()}/config.ini", "eporta",   "", 0).Trim();

        string smtpHost = servidor;
        // Without a server, the method returns and no mail is sent.
        if (string.IsNullOrEmpty(smtpHost)) return;

        // These ServicePointManager settings are process-wide, so they also apply to other
        // connections made in the process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

        var smtpClient = new SmtpClient(smtpHost);
        // SSL is enabled only when the trimmed "ssl" value is exactly "true", which is
        // case-sensitive.
        if (ba.cread($"{ba.mpathr()}/config.ini", "ssl", "", 0).Trim() == "true")
            smtpClient.EnableSsl = true;

        var cred = new NetworkCredential(login, senha);
        smtpClient.UseDefaultCredentials = false;
        // int.Parse throws on an empty or non-numeric port; the caller swallows that exception.
        smtpClient.Port        = int.Parse(porta);
        smtpClient.Credentials = cred;

        // The login is also used as the sender address.
        var msg = new MailMessage(login, para, assunto, corpo);
        // The send is synchronous, and this method has no await, so the whole method runs
        // synchronously.
        smtpClient.Send(msg);
    }

    /// <summary>
    /// Accepts a server certificate only when there are no SSL policy errors.
    /// </summary>
    public static bool AcceptAllCertifications(object sender, X509Certificate certification,
        X509Chain chain, SslPolicyErrors sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
}

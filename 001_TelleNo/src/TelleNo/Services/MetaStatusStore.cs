/*
 * Keeps one delivery record per sent message in a SQLite table keyed by the message id. Each
 * public method opens its own connection through Abrir, which creates the table and index when
 * they are absent, so callers need no setup step and may call in any order. A send answer inserts
 * rows as 'enviado', a status webhook upserts the row, and Listar reads a company's rows page by
 * page. Errors go to the log callback, which may be null, instead of being thrown.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace TelleNo.Services;

/// <summary>
/// Delivery receipts of messages sent through the WhatsApp Cloud API: a sent message is recorded
/// by its Meta message id, the status webhook updates it, and the company screen lists it.
/// The table lives in the WhatsApp database (fconexaowhats) and is created on first use.
/// </summary>
public static class MetaStatusStore
{
    /// <summary>
    /// Trailing spaces and semicolons are stripped from the connection string before opening. The
    /// caller owns the returned open connection and disposes it.
    /// </summary>
    static SqliteConnection Abrir(string conexao)
    {
        var cn = new SqliteConnection(conexao.Trim().TrimEnd(';'));
        cn.Open();
        using var cmd = cn.CreateCommand();
        // This runs on every open, and IF NOT EXISTS makes the repeats no-ops. The index on
        // (empresa, data) matches Listar's filter and ordering.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS meta_status (
    msgid TEXT PRIMARY KEY, empresa TEXT, numero TEXT, origem TEXT, tipo TEXT, resumo TEXT,
    status TEXT, data TEXT, statusdata TEXT, errocodigo TEXT, errodescricao TEXT);
CREATE INDEX IF NOT EXISTS ix_meta_status_empresa_data ON meta_status(empresa, data);";
        cmd.ExecuteNonQuery();
        return cn;
    }

    /// <summary>
    /// Records the message ids of a successful send answer ({"messages":[{"id":...}]}) as
    /// "enviado"; an answer without ids records nothing.
    /// </summary>
    public static void RegistrarEnvioDeResposta(string conexao, string respostaMeta, string empresa, string numero, string origem, string tipo, string resumo, Action<string, string, string> log)
    {
        List<string> ids = new();
        try
        {
            // A blank answer parses as an empty object and so yields no ids. Malformed text is
            // logged, and nothing is stored.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(respostaMeta) ? "{}" : respostaMeta);
            // Only string id values inside objects of a messages array count. Any other shape is
            // skipped without a log entry.
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                foreach (var m in msgs.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        ids.Add(id.GetString() ?? "");
        }
        catch (JsonException ex) { log?.Invoke("[Meta][Recibo] resposta não é JSON", ex.Message, empresa); return; }
        // An answer without ids, such as an error answer, never opens the database.
        if (ids.Count == 0) return;
        try
        {
            using var cn = Abrir(conexao);
            // Empty id strings are skipped, so they never become a key.
            foreach (var id in ids.Where(i => i != ""))
            {
                using var cmd = cn.CreateCommand();
                // INSERT OR IGNORE leaves an existing row untouched. A webhook status that was
                // stored before this insert is therefore not reset to 'enviado'.
                cmd.CommandText = "INSERT OR IGNORE INTO meta_status (msgid, empresa, numero, origem, tipo, resumo, status, data, statusdata, errocodigo, errodescricao) VALUES ($id, $empresa, $numero, $origem, $tipo, $resumo, 'enviado', $data, $data, '', '')";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$empresa", empresa ?? "");
                cmd.Parameters.AddWithValue("$numero", numero ?? "");
                cmd.Parameters.AddWithValue("$origem", origem ?? "");
                cmd.Parameters.AddWithValue("$tipo", tipo ?? "");
                string r = resumo ?? "";
                cmd.Parameters.AddWithValue("$resumo", r.Length > 200 ? r.Substring(0, 200) : r);
                // Both data and statusdata take the local time in sortable yyyy-MM-dd HH:mm:ss
                // text. Listar compares and orders that text as it is.
                cmd.Parameters.AddWithValue("$data", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception ex) { log?.Invoke("[Meta][Recibo] falha ao registrar envio", ex.Message, empresa); }
    }

    /// <summary>
    /// Applies a status webhook (sent, delivered, read, failed) to a recorded message; a message
    /// not recorded yet is added with what the webhook tells.
    /// </summary>
    public static void AtualizarStatus(string conexao, string msgId, string status, string dataHora, string erroCodigo, string erroDescricao, string empresa, string numero, Action<string, string, string> log)
    {
        // A blank id cannot key a row, so the webhook is ignored.
        if (string.IsNullOrWhiteSpace(msgId)) return;
        try
        {
            using var cn = Abrir(conexao);
            using var cmd = cn.CreateCommand();
            // For an unknown id, a row is inserted with blank origin, type and summary. A known id
            // keeps its company, number, origin, type, summary and sending date (data); only its
            // status, status date and error fields are replaced.
            cmd.CommandText = @"INSERT INTO meta_status (msgid, empresa, numero, origem, tipo, resumo, status, data, statusdata, errocodigo, errodescricao)
VALUES ($id, $empresa, $numero, '', '', '', $status, $data, $data, $erro, $desc)
ON CONFLICT(msgid) DO UPDATE SET status=$status, statusdata=$data, errocodigo=$erro, errodescricao=$desc";
            cmd.Parameters.AddWithValue("$id", msgId);
            cmd.Parameters.AddWithValue("$empresa", empresa ?? "");
            cmd.Parameters.AddWithValue("$numero", numero ?? "");
            cmd.Parameters.AddWithValue("$status", status ?? "");
            // When the webhook carries no timestamp, the local time is used. For a new row, that
            // value also becomes the sending date.
            cmd.Parameters.AddWithValue("$data", string.IsNullOrWhiteSpace(dataHora) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : dataHora);
            cmd.Parameters.AddWithValue("$erro", erroCodigo ?? "");
            cmd.Parameters.AddWithValue("$desc", erroDescricao ?? "");
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { log?.Invoke("[Meta][Recibo] falha ao atualizar status", ex.Message, msgId); }
    }

    /// <summary>
    /// One page of a company's receipts of the last <paramref name="dias"/> days, newest first,
    /// optionally of one status; total is the count over all pages.
    /// </summary>
    public static List<ReciboWhats> Listar(string conexao, string empresa, string status, int dias, int pagina, int tamanhoPagina, out int total, Action<string, string, string> log)
    {
        // When an error is caught, total keeps the last value it was given: 0, or the count if the
        // failure came later.
        total = 0;
        var lista = new List<ReciboWhats>();
        try
        {
            using var cn = Abrir(conexao);
            // The count and the page query share this WHERE clause, so total describes the same
            // rows that are paged. The status condition, and its parameter, are added only when a
            // status is given.
            string filtro = " FROM meta_status WHERE empresa=$empresa AND data >= $desde" + (string.IsNullOrWhiteSpace(status) ? "" : " AND status=$status");
            // Each command needs its own parameter set, so this helper is called once per command.
            void Parametros(SqliteCommand c)
            {
                c.Parameters.AddWithValue("$empresa", empresa ?? "");
                // dias of zero or below is raised to 1. The comparison is textual, which works
                // because data is stored in the same sortable format.
                c.Parameters.AddWithValue("$desde", DateTime.Now.AddDays(-Math.Max(1, dias)).ToString("yyyy-MM-dd HH:mm:ss"));
                if (!string.IsNullOrWhiteSpace(status)) c.Parameters.AddWithValue("$status", status);
            }
            using (var cmd = cn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*)" + filtro;
                Parametros(cmd);
                total = Convert.ToInt32(cmd.ExecuteScalar());
            }
            using (var cmd = cn.CreateCommand())
            {
                // msgid breaks ties between rows stored in the same second, so page boundaries
                // stay stable.
                cmd.CommandText = "SELECT data, numero, origem, tipo, resumo, status, statusdata, errocodigo, errodescricao" + filtro + " ORDER BY data DESC, msgid DESC LIMIT $n OFFSET $o";
                Parametros(cmd);
                cmd.Parameters.AddWithValue("$n", tamanhoPagina);
                // Pages start at 1, and page 0 or below is treated as page 1. For example,
                // pagina=3 with tamanhoPagina=20 gives OFFSET 40.
                cmd.Parameters.AddWithValue("$o", (Math.Max(1, pagina) - 1) * tamanhoPagina);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // NULL columns become empty strings.
                    string S(int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";
                    lista.Add(new ReciboWhats { Data = S(0), Numero = S(1), Origem = S(2), Tipo = S(3), Resumo = S(4), Status = S(5), StatusData = S(6), ErroCodigo = S(7), ErroDescricao = S(8) });
                }
            }
        }
        catch (Exception ex) { log?.Invoke("[Meta][Recibo] falha ao listar", ex.Message, empresa); }
        // After a caught error, the list holds whatever rows were read before it.
        return lista;
    }
}

/*
 * Records each AI-answered support question as a ticket that is already resolved, in a SQLite
 * help-desk database whose path comes from ObterCaminhoBaseTicketsSuporteIA.
 * RegistrarTicketIASuporte first works out the channel, requester and company from the request and
 * the session. It then looks up the AI responsible user, a department, the requester's user and
 * the client company in that database. It inserts the ticket, then adds four history entries
 * through the TicketAdicionarHistoricoComTransacao overloads, all in one transaction. Missing data
 * or any exception is written with grava_log and never reaches the caller.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        #region TICKETS IA-SUPORTE

        /// <summary>
        /// Takes the AI's answer and the original request and writes nothing when there is no
        /// question text. It returns early after a log entry when the database file, the
        /// responsible user or a department is missing.
        /// </summary>
        private async Task RegistrarTicketIASuporte(string resposta, GerarSaudeIARequest requestx)
        {
            // perguntaTicket takes priority over Pergunta, so the ticket can carry a different
            // wording than the question sent to the AI.
            var csvPergunta = string.IsNullOrWhiteSpace(requestx.perguntaTicket) ? requestx.Pergunta : requestx.perguntaTicket;
            if (string.IsNullOrWhiteSpace(csvPergunta)) return;

            // With no channel the context defaults to "bi"; otherwise it is trimmed, so " WhatsApp
            // " is treated the same as "whatsapp".
            var csvContexto = string.IsNullOrWhiteSpace(requestx.canal) ? "bi" : requestx.canal.Trim();
            var csvCanalWhatsApp = csvContexto.Equals("whatsapp", StringComparison.OrdinalIgnoreCase);
            var csvPortalAjuda = csvContexto.Equals("portal-ajuda", StringComparison.OrdinalIgnoreCase);
            // The logged-in session user only counts as the requester for internal channels;
            // WhatsApp and the help portal come from outside the session.
            var csvSolicitanteInterno = csvCanalWhatsApp || csvPortalAjuda ? "" : Session("login");
            // The company comes from empresaOrigem first; WhatsApp never falls back to the session
            // company, since it is worked out later from the phone number.
            var csvEmpresaInterna = !string.IsNullOrWhiteSpace(requestx.empresaOrigem) ? requestx.empresaOrigem :
                csvCanalWhatsApp ? "" : Session("lempresa");
            var csvSolicitante = !string.IsNullOrWhiteSpace(requestx.solicitante) ? requestx.solicitante : csvSolicitanteInterno;
            var csvContato = !string.IsNullOrWhiteSpace(requestx.contato) ? requestx.contato : csvSolicitanteInterno;
            // Maps the context to the label used in the responsible name: "modal-ajuda" becomes
            // "Dashboard", "pagina-ajuda" becomes "Ajuda", and an unknown value such as
            // "app-movel" is kept but cut to 40 characters.
            var csvCanal = csvContexto.ToLowerInvariant() switch
            {
                "whatsapp" => "WhatsApp",
                "dashboard" or "modal-ajuda" => "Dashboard",
                "ajuda" or "pagina-ajuda" or "portal-ajuda" => "Ajuda",
                "bi" => "BI",
                _ => TruncarCampoTicket(csvContexto, 40)
            };

            var csvBaseSuporte = ObterCaminhoBaseTicketsSuporteIA();
            // Checking first means a missing file is logged and skipped; with ReadWrite mode,
            // opening a missing file would fail instead of creating an empty database.
            if (!System.IO.File.Exists(csvBaseSuporte))
            {
                grava_log("IA-Suporte ticket - base não encontrada", csvBaseSuporte, csvContexto, 1);
                return;
            }

            try
            {
                var csvConnectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = csvBaseSuporte,
                    Mode = SqliteOpenMode.ReadWrite
                }.ToString();

                await using var csvConn = new SqliteConnection(csvConnectionString);
                await csvConn.OpenAsync();

                await using (var csvPragma = csvConn.CreateCommand())
                {
                    // Makes SQLite wait up to 5000 ms for a lock held by another writer before
                    // failing with a busy error.
                    csvPragma.CommandText = "PRAGMA busy_timeout=5000";
                    await csvPragma.ExecuteNonQueryAsync();
                }

                string csvResponsavel = "";
                // Default display name for the AI entries, replaced by the user's Nome when it is
                // not NULL.
                var csvResponsavelNome = "Suporte IA";
                await using (var csvComando = csvConn.CreateCommand())
                {
                    // Finds the active user that owns the AI's fixed email address, compared
                    // case-insensitively; that user's Id becomes ResponsavelUsuarioId and authors
                    // the answer and closing entries.
                    csvComando.CommandText = @"
SELECT Id, Nome
FROM Usuarios
WHERE Ativo = 1 AND lower(Email) = lower($email)
LIMIT 1";
                    csvComando.Parameters.AddWithValue("$email", "ia@helpdesk.example");
                    await using var csvReader = await csvComando.ExecuteReaderAsync();
                    if (await csvReader.ReadAsync())
                    {
                        csvResponsavel = csvReader.GetString(0);
                        if (!csvReader.IsDBNull(1)) csvResponsavelNome = csvReader.GetString(1);
                    }
                }

                if (string.IsNullOrWhiteSpace(csvResponsavel))
                {
                    grava_log("IA-Suporte ticket - responsável não encontrado", "ia@helpdesk.example", csvContexto, 1);
                    return;
                }

                string csvDepartamento = "";
                var csvDepartamentoNome = "Suporte";
                await using (var csvComando = csvConn.CreateCommand())
                {
                    // Picks one active department: a name equal to "suporte" ranks first, then
                    // names containing it, then any other, ties broken by name. With only
                    // "Financeiro" and "Suporte Técnico" active, "Suporte Técnico" wins with rank
                    // 1; with only "Financeiro", that one is still used.
                    csvComando.CommandText = @"
SELECT Id, Nome
FROM TicketDepartamentos
WHERE Ativo = 1
ORDER BY CASE
    WHEN lower(Nome) = 'suporte' THEN 0
    WHEN lower(Nome) LIKE '%suporte%' THEN 1
    ELSE 2 END, Nome
LIMIT 1";
                    await using var csvReader = await csvComando.ExecuteReaderAsync();
                    if (await csvReader.ReadAsync())
                    {
                        csvDepartamento = csvReader.GetString(0);
                        csvDepartamentoNome = csvReader.GetString(1);
                    }
                }

                if (string.IsNullOrWhiteSpace(csvDepartamento))
                {
                    grava_log("IA-Suporte ticket - departamento não encontrado", csvBaseSuporte, csvContexto, 1);
                    return;
                }

                // Requester user, client and name/email found in the database; ClienteId stays
                // null when no client is found, which is stored as NULL.
                string csvSolicitanteUsuario = "";
                string csvSolicitanteCliente = null;
                string csvSolicitanteExterno = "";
                string csvContatoExterno = "";
                if (csvPortalAjuda && Guid.TryParse(requestx.portalUsuarioId, out var csvPortalUsuarioId))
                {
                    // Portal requests name the user by a GUID; a value that does not parse as a
                    // GUID skips this lookup entirely.
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        csvComando.CommandText = @"
SELECT Id, ClienteId, Nome, Email
FROM Usuarios
WHERE Ativo = 1 AND Id = $id
LIMIT 1";
                        csvComando.Parameters.AddWithValue("$id", csvPortalUsuarioId.ToString());
                        await using var csvReader = await csvComando.ExecuteReaderAsync();
                        if (await csvReader.ReadAsync())
                        {
                            csvSolicitanteUsuario = csvReader.GetString(0);
                            if (!csvReader.IsDBNull(1)) csvSolicitanteCliente = csvReader.GetString(1);
                            csvSolicitanteExterno = csvReader.IsDBNull(2) ? "" : csvReader.GetString(2);
                            csvContatoExterno = csvReader.IsDBNull(3) ? "" : csvReader.GetString(3);
                        }
                    }
                }
                else if (!csvCanalWhatsApp && !string.IsNullOrWhiteSpace(csvSolicitanteInterno))
                {
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        // An internal requester is matched by email, normalized email or name, all
                        // ignoring case, against the trimmed session login.
                        csvComando.CommandText = @"
SELECT Id, ClienteId, Nome, Email
FROM Usuarios
WHERE Ativo = 1 AND (
    lower(Email) = lower($identificador) OR
    lower(EmailNormalizado) = lower($identificador) OR
    lower(Nome) = lower($identificador))
LIMIT 1";
                        csvComando.Parameters.AddWithValue("$identificador", csvSolicitanteInterno.Trim());
                        await using var csvReader = await csvComando.ExecuteReaderAsync();
                        if (await csvReader.ReadAsync())
                        {
                            csvSolicitanteUsuario = csvReader.GetString(0);
                            if (!csvReader.IsDBNull(1)) csvSolicitanteCliente = csvReader.GetString(1);
                            csvSolicitanteExterno = csvReader.IsDBNull(2) ? "" : csvReader.GetString(2);
                            csvContatoExterno = csvReader.IsDBNull(3) ? "" : csvReader.GetString(3);
                        }
                    }
                }
                else if (csvCanalWhatsApp && !string.IsNullOrWhiteSpace(csvContato))
                {
                    // WhatsApp requesters are matched by phone, so every active user is read and
                    // the first whose semicolon-separated WhatsApp numbers, reduced to digits, are
                    // in the variant set built from the received contact wins.
                    var csvVariantesTelefoneRecebidas = VariantesTelefoneTicket(csvContato);
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        csvComando.CommandText = @"
SELECT Id, ClienteId, Nome, Email, WhatsApp
FROM Usuarios
WHERE Ativo = 1";
                        await using var csvReader = await csvComando.ExecuteReaderAsync();
                        while (await csvReader.ReadAsync())
                        {
                            var csvWhatsApp = csvReader.IsDBNull(4) ? "" : csvReader.GetString(4);
                            // For a stored value "(11) 9999-0000; 11 8888-7777" each entry is
                            // trimmed and reduced to "1199990000" and "1188887777" before the
                            // lookup.
                            var csvVariantesTelefone = csvWhatsApp.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Any(csvValor => csvVariantesTelefoneRecebidas.Contains(DigitosTicket(csvValor)));
                            if (!csvVariantesTelefone) continue;

                            csvSolicitanteUsuario = csvReader.GetString(0);
                            if (!csvReader.IsDBNull(1)) csvSolicitanteCliente = csvReader.GetString(1);
                            csvSolicitanteExterno = csvReader.IsDBNull(2) ? "" : csvReader.GetString(2);
                            csvContatoExterno = csvReader.IsDBNull(3) ? "" : csvReader.GetString(3);
                            break;
                        }
                    }
                }

                // When no requester user was found, the AI user is recorded as requester so
                // SolicitanteUsuarioId is never empty.
                if (string.IsNullOrWhiteSpace(csvSolicitanteUsuario)) csvSolicitanteUsuario = csvResponsavel;
                // A database match replaces the requester text with its name, plus " · " and its
                // email when that exists, giving "Nome · email".
                if (!string.IsNullOrWhiteSpace(csvSolicitanteExterno))
                {
                    csvSolicitante = csvSolicitanteExterno;
                    if (!string.IsNullOrWhiteSpace(csvContatoExterno)) csvSolicitante += " · " + csvContatoExterno;
                }

                // A WhatsApp sender with no client from its user is matched against the
                // semicolon-separated Celular numbers of active clients, using the same digit
                // comparison.
                if (csvCanalWhatsApp && string.IsNullOrWhiteSpace(csvSolicitanteCliente) && !string.IsNullOrWhiteSpace(csvContato))
                {
                    var csvVariantesTelefoneRecebidas = VariantesTelefoneTicket(csvContato);
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        csvComando.CommandText = @"
SELECT Id, RazaoSocial, NomeFantasia, Celular
FROM Clientes
WHERE Ativo = 1";
                        await using var csvReader = await csvComando.ExecuteReaderAsync();
                        while (await csvReader.ReadAsync())
                        {
                            var csvCelulares = csvReader.IsDBNull(3) ? "" : csvReader.GetString(3);
                            var csvVariantesCelular = csvCelulares.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Any(csvValor => csvVariantesTelefoneRecebidas.Contains(DigitosTicket(csvValor)));
                            if (!csvVariantesCelular) continue;

                            csvSolicitanteCliente = csvReader.GetString(0);
                            // The company text prefers a non-blank NomeFantasia and otherwise uses
                            // RazaoSocial.
                            csvEmpresaInterna = !csvReader.IsDBNull(2) && !string.IsNullOrWhiteSpace(csvReader.GetString(2)) ?
                                csvReader.GetString(2) : csvReader.GetString(1);
                            break;
                        }
                    }
                }

                // Without a client Id, the company text is matched against RazaoSocial or
                // NomeFantasia ignoring case, and a hit replaces it with the client's display
                // name.
                if (string.IsNullOrWhiteSpace(csvSolicitanteCliente) && !string.IsNullOrWhiteSpace(csvEmpresaInterna))
                {
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        csvComando.CommandText = @"
SELECT Id, COALESCE(NULLIF(NomeFantasia, ''), RazaoSocial)
FROM Clientes
WHERE Ativo = 1 AND (
    lower(RazaoSocial) = lower($empresa) OR
    lower(COALESCE(NomeFantasia, '')) = lower($empresa))
LIMIT 1";
                        csvComando.Parameters.AddWithValue("$empresa", csvEmpresaInterna.Trim());
                        await using var csvReader = await csvComando.ExecuteReaderAsync();
                        if (await csvReader.ReadAsync())
                        {
                            csvSolicitanteCliente = csvReader.GetString(0);
                            csvEmpresaInterna = csvReader.IsDBNull(1) ? csvEmpresaInterna : csvReader.GetString(1);
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(csvSolicitanteCliente))
                {
                    // With a client Id already known, only the display name is fetched, keeping
                    // the previous company text when the result is missing or blank.
                    await using var csvComando = csvConn.CreateCommand();
                    csvComando.CommandText = @"
SELECT COALESCE(NULLIF(NomeFantasia, ''), RazaoSocial)
FROM Clientes
WHERE Id = $clienteId
LIMIT 1";
                    csvComando.Parameters.AddWithValue("$clienteId", csvSolicitanteCliente);
                    var csvNomeCliente = await csvComando.ExecuteScalarAsync();
                    if (csvNomeCliente is not null && csvNomeCliente != DBNull.Value && !string.IsNullOrWhiteSpace(csvNomeCliente.ToString()))
                        csvEmpresaInterna = csvNomeCliente.ToString();
                }

                // One round-trip ISO 8601 UTC timestamp fills the created, updated and resolved
                // columns, so the ticket starts and ends at the same instant.
                var csvAgora = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
                // Format "N" gives 32 hex digits without hyphens.
                var csvIdExterno = Guid.NewGuid().ToString("N");
                // Runs of whitespace, including line breaks, collapse to one space, so "Como
                // emitir\n nota?" becomes "Como emitir nota?" before the cut to 180 characters.
                var csvAssuntoTicket = Regex.Replace(csvPergunta.Trim(), @"\s+", " ");
                csvAssuntoTicket = TruncarCampoTicket(csvAssuntoTicket, 180);
                long csvTicketId;

                // The ticket row and its four history entries are written in one transaction, so a
                // failure in any insert leaves none of them.
                var csvTransacaoSuporte = csvConn.BeginTransaction();
                try
                {
                    await using (var csvComando = csvConn.CreateCommand())
                    {
                        csvComando.Transaction = csvTransacaoSuporte;
                        csvComando.CommandText = @"
INSERT INTO Tickets
(Assunto, Status, Origem, IdExterno, SituacaoOriginal, CanalOriginal,
 SolicitanteExterno, ContatoExterno, EmpresaExterna, ResponsavelExterno,
 DepartamentoExterno, DepartamentoId, SolicitanteUsuarioId,
 ResponsavelUsuarioId, ClienteId, CriadoEmUtc, AtualizadoEmUtc,
 ResolvidoEmUtc, ImportacaoLiveAgentCompleta)
VALUES
($assunto, 'Resolvido', 'IA-Suporte', $idExterno, 'Resolvido por IA',
 $canal, $solicitante, $contato, $empresa, $responsavel,
 $departamentoNome, $departamentoId, $solicitanteUsuarioId,
 $responsavelId, $clienteId, $agora, $agora, $agora, 0);
SELECT last_insert_rowid();";
                        csvComando.Parameters.AddWithValue("$assunto", csvAssuntoTicket);
                        csvComando.Parameters.AddWithValue("$idExterno", csvIdExterno);
                        // The raw context, cut to 30 characters, is stored as the original
                        // channel; the mapped label only appears inside the responsible name.
                        csvComando.Parameters.AddWithValue("$canal", TruncarCampoTicket(csvContexto, 30));
                        csvComando.Parameters.AddWithValue("$solicitante", TruncarCampoTicket(csvSolicitante, 300));
                        csvComando.Parameters.AddWithValue("$contato", TruncarCampoTicket(csvContato, 300));
                        csvComando.Parameters.AddWithValue("$empresa", TruncarCampoTicket(csvEmpresaInterna, 300));
                        csvComando.Parameters.AddWithValue("$responsavel", TruncarCampoTicket("Suporte IA - " + csvCanal, 300));
                        csvComando.Parameters.AddWithValue("$departamentoNome", TruncarCampoTicket(csvDepartamentoNome, 80));
                        csvComando.Parameters.AddWithValue("$departamentoId", csvDepartamento);
                        csvComando.Parameters.AddWithValue("$solicitanteUsuarioId", csvSolicitanteUsuario);
                        csvComando.Parameters.AddWithValue("$responsavelId", csvResponsavel);
                        csvComando.Parameters.AddWithValue("$clienteId", (object)csvSolicitanteCliente ?? DBNull.Value);
                        csvComando.Parameters.AddWithValue("$agora", csvAgora);
                        // The batch's last statement returns last_insert_rowid(), the new ticket's
                        // row id, which links the history entries.
                        var csvNovoTicketId = await csvComando.ExecuteScalarAsync();
                        csvTicketId = Convert.ToInt64(csvNovoTicketId, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // The eight-parameter overload records the question under the requester and
                    // the answer under the AI user, each with a display name.
                    await TicketAdicionarHistoricoComTransacao(csvConn, csvTransacaoSuporte, csvTicketId,
                        csvPergunta.Trim(), csvSolicitanteUsuario, csvSolicitante, "Pergunta", "pergunta");
                    await TicketAdicionarHistoricoComTransacao(csvConn, csvTransacaoSuporte, csvTicketId,
                        resposta, csvResponsavel, csvResponsavelNome, "Resposta IA", "resposta");
                    // The seven-parameter overload records events whose description becomes the
                    // message and whose user name is left empty.
                    await TicketAdicionarHistoricoComTransacao(csvConn, csvTransacaoSuporte, csvTicketId, csvSolicitanteUsuario,
                        "Criação", "Pergunta registrada automaticamente pelo IA-Suporte.", "criacao");
                    await TicketAdicionarHistoricoComTransacao(csvConn, csvTransacaoSuporte, csvTicketId, csvResponsavel,
                        "Encerramento", "Consulta respondida pela IA e registrada como resolvida.", "encerramento");
                    csvTransacaoSuporte.Commit();
                }
                finally
                {
                    // Disposing an uncommitted transaction rolls it back, so an exception from any
                    // insert undoes the ticket.
                    if (csvTransacaoSuporte is not null) csvTransacaoSuporte.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Every failure after the file check, including SQL errors, is logged with the
                // full exception text and swallowed, so the caller's answer still goes out.
                grava_log("Erro ao registrar ticket IA-Suporte", ex.ToString(), csvContexto, 1);
            }
        }

        #endregion
    
        /// <summary>Only the digits of a phone number.</summary>
        private static string DigitosTicket(string valor) => Regex.Replace(valor ?? "", @"\D", "");

        /// <summary>
        /// Adds a message entry (the text, who wrote it and under which title and kind) to a
        /// ticket's history, inside the ticket's transaction.
        /// </summary>
        private static async Task TicketAdicionarHistoricoComTransacao(SqliteConnection conexao, SqliteTransaction transacao, long ticketId,
            string mensagem, string usuarioId, string usuarioNome, string titulo, string tipo)
        {
            // Uses the caller's connection and transaction, so the entry is committed or rolled
            // back together with the ticket.
            await using var comando = conexao.CreateCommand();
            comando.Transaction = transacao;
            comando.CommandText = @"
INSERT INTO TicketHistorico (TicketId, Tipo, Titulo, Mensagem, UsuarioId, UsuarioNome, CriadoEmUtc)
VALUES ($ticketId, $tipo, $titulo, $mensagem, $usuarioId, $usuarioNome, $agora)";
            comando.Parameters.AddWithValue("$ticketId", ticketId);
            comando.Parameters.AddWithValue("$tipo", TruncarCampoTicket(tipo, 40));
            comando.Parameters.AddWithValue("$titulo", TruncarCampoTicket(titulo, 200));
            // A null message is stored as an empty string, while a null user Id is stored as NULL.
            comando.Parameters.AddWithValue("$mensagem", (object)(mensagem ?? "") );
            comando.Parameters.AddWithValue("$usuarioId", (object)usuarioId ?? DBNull.Value);
            comando.Parameters.AddWithValue("$usuarioNome", TruncarCampoTicket(usuarioNome, 300));
            // Each entry gets its own UTC timestamp when written, so it may differ slightly from
            // the ticket's timestamp.
            comando.Parameters.AddWithValue("$agora", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await comando.ExecuteNonQueryAsync();
        }

        /// <summary>An event of the ticket (creation, closing): who, the title and its description.</summary>
        private static Task TicketAdicionarHistoricoComTransacao(SqliteConnection conexao, SqliteTransaction transacao, long ticketId,
            string usuarioId, string titulo, string descricao, string tipo)
        {
            // Reorders the arguments for the main overload: the description becomes the message
            // and the user name is empty.
            return TicketAdicionarHistoricoComTransacao(conexao, transacao, ticketId, descricao, usuarioId, "", titulo, tipo);
        }
}
}

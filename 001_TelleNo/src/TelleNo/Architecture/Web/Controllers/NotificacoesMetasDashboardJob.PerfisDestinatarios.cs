/*
 * Works out who receives an alert from a set of profile names, and which profiles a given user
 * holds. Profile assignments come from the local SQLite "perfil" table and, when the company has
 * one configured, from an external query. ExpandirDestinatariosPorPerfis merges manually listed
 * users with users whose profile matches, then returns a "++"-joined recipient string plus extra
 * WhatsApp and e-mail lists. Both sources also feed the shared perfisUsuariosAlertas cache through
 * AdicionarPerfilUsuarioCache, and ObterPerfisUsuarioAlerta reads that cache first. Running the
 * expansion before the lookup therefore lets the lookup skip the databases. A failure in either
 * source is logged and skipped, and whatever was already collected is kept.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
namespace TelleNo.Architecture.Web.Controllers;

public partial class NotificacoesMetasDashboardJob : TelleNo.Architecture.Web.Controllers.BaseController
{
    /// <summary>
    /// Returns the rebuilt recipient string, plus the WhatsApp numbers and e-mails of recipients
    /// found only through the external source. For example, perfisPara "gerente++ vendas" becomes
    /// the profile set {gerente, vendas}, matched case-insensitively.
    /// </summary>
    private (string Whats, List<string> WhatsAdicionais, List<string> EmailsAdicionais)
        ExpandirDestinatariosPorPerfis(string empresa, string loginContexto, string perfisPara, string usuariosPara)
    {
        var perfis = (perfisPara ?? "").Split(new[] { "++" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no profiles, usuariosPara is returned unchanged (null becomes "") and the cache is
        // not filled at all.
        if (perfis.Count == 0)
        {
            return (usuariosPara ?? "", new List<string>(), new List<string>());
        }

        // Keyed by login, ignoring case. Manual is set for entries from usuariosPara or the
        // internal table, and Perfil for entries seen in the external source. Together these two
        // flags decide which entries reach the extra lists.
        var destinatarios = new Dictionary<string, (string Whatsapp, string Email, bool Manual, bool Perfil)>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in (usuariosPara ?? "").Split(new[] { "++" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Each manual item reads "user,whatsapp" and is split on the first comma only, so
            // "ana,5511,9" keeps "5511,9" as the contact. A repeated user overwrites its earlier
            // item.
            var partes = item.Split(',', 2);
            var usuario = partes[0].Trim();
            if (string.IsNullOrWhiteSpace(usuario)) continue;
            destinatarios[usuario] = (partes.Length > 1 ? partes[1].Trim() : "", "", true, false);
        }

        try
        {
            using (var conn = new SQLiteConnection(fconexaop()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                SELECT usuario, perfil FROM perfil
                 WHERE empresa=@empresa AND usuario<>'' AND perfil<>''
                   AND (dashboards='' OR dashboards IS NULL);";
                    cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var usuario = rd.IsDBNull(0) ? "" : rd.GetString(0).Trim();
                            var perfil = rd.IsDBNull(1) ? "" : rd.GetString(1).Trim();
                            // Every complete row is cached even when its profile is not wanted, so
                            // later profile lookups for any user of the company can be answered
                            // from the cache.
                            if (!string.IsNullOrWhiteSpace(usuario) && !string.IsNullOrWhiteSpace(perfil))
                            {
                                AdicionarPerfilUsuarioCache(usuario, perfil);
                            }
                            if (string.IsNullOrWhiteSpace(usuario) || !perfis.Contains(perfil)) continue;

                            string whatsapp = "";
                            string email = "";
                            // Contact details are fetched once per matching row. When no user row
                            // is found, both values stay blank.
                            var dt = ExecutaSQLDataTable(
                                "SELECT whatsapp, email FROM usuarios WHERE usuario='" + usuario.Replace("'", "''") + "' AND empresa='" + (empresa ?? "").Replace("'", "''") + "' LIMIT 1",
                                fconexaou(),
                                "sqlite",
                                "", "", 0, null, "", false);
                            if (dt?.Rows.Count > 0)
                            {
                                whatsapp = snull(dt.Rows[0]["whatsapp"], "");
                                email = snull(dt.Rows[0]["email"], "");
                            }
                            // A match from the internal table replaces any manual entry for the
                            // same login, including its WhatsApp. Marking it Manual keeps it out
                            // of the extra lists.
                            destinatarios[usuario] = (whatsapp, email, true, false);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logged with the exception message only. Entries gathered before the failure still go
            // into the result.
            grava_log_job("erro perfis internos alerta", ex.Message, empresa, 0);
        }

        try
        {
            var sqlExterno = obtem_externo("sql_externocad", empresa);
            var conexaoExterno = obtem_externo("conexao_externo", empresa);
            var tipoExterno = obtem_externo("tipo_externo", empresa);
            // The external source is used only when its query, connection and type settings are
            // all non-blank for this company.
            if (!string.IsNullOrWhiteSpace(sqlExterno) && !string.IsNullOrWhiteSpace(conexaoExterno) && !string.IsNullOrWhiteSpace(tipoExterno))
            {
                // Placeholders are replaced ignoring case, with single quotes doubled. For
                // example, login O'Neil becomes O''Neil.
                sqlExterno = sqlExterno.Replace("#login#", (loginContexto ?? "").Replace("'", "''"), StringComparison.OrdinalIgnoreCase)
                    .Replace("#senha#", (TelleNo.Architecture.Web.Controllers.ContextManager.GetValue("senha") ?? "").Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
                // Any "path" text in the connection string is replaced with the value of mpathr()
                // before the query runs.
                var dtExterno = ExecutaSQLDataTable(sqlExterno, conexaoExterno.Replace("path", mpathr()), acha_tipoc(tipoExterno.Trim()), "", "", 0, null, "", false);
                // The login and perfil columns are required. The empresa, whatsapp and email
                // columns are optional and checked before use.
                if (dtExterno is not null && dtExterno.Columns.Contains("perfil") && dtExterno.Columns.Contains("login"))
                {
                    foreach (System.Data.DataRow row in dtExterno.Rows)
                    {
                        var login = snull(row["login"], "").Trim();
                        // One external row may list several profiles, separated by commas or
                        // semicolons, for example "gerente; vendas".
                        var perfilUsuario = snull(row["perfil"], "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        foreach (var perfil in perfilUsuario)
                        {
                            // Profiles are cached before filtering. AdicionarPerfilUsuarioCache
                            // ignores a blank login.
                            AdicionarPerfilUsuarioCache(login, perfil);
                        }
                        var temPerfil = perfilUsuario.Any(perfis.Contains);
                        if (!temPerfil) continue;

                        // A row naming a different company is skipped. A blank or missing empresa
                        // is accepted.
                        if (dtExterno.Columns.Contains("empresa") && !string.IsNullOrWhiteSpace(snull(row["empresa"], "")))
                        {
                            if (!string.Equals(snull(row["empresa"], "").Trim(), empresa?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                        }

                        if (string.IsNullOrWhiteSpace(login)) continue;
                        var whatsapp = dtExterno.Columns.Contains("whatsapp") ? snull(row["whatsapp"], "").Trim() : "";
                        var email = dtExterno.Columns.Contains("email") ? snull(row["email"], "").Trim() : "";
                        // When the login already exists, its non-blank contacts win and external
                        // values only fill the gaps. The Manual flag is kept and Perfil is set.
                        if (destinatarios.TryGetValue(login, out var atual))
                        {
                            destinatarios[login] = (
                                string.IsNullOrWhiteSpace(atual.Whatsapp) ? whatsapp : atual.Whatsapp,
                                string.IsNullOrWhiteSpace(atual.Email) ? email : atual.Email,
                                atual.Manual,
                                true);
                        }
                        else
                        {
                            // A login seen only externally has Manual false, so its contacts go to
                            // the extra lists.
                            destinatarios[login] = (whatsapp, email, false, true);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            grava_log_job("erro perfis externos alerta", ex.Message, empresa, 0);
        }

        // Every entry is written as "login,whatsapp,email", so manual items gain a third field,
        // which may be empty.
        var destinatariosInternos = string.Join("++", destinatarios.Select(item => $"{item.Key},{item.Value.Whatsapp},{item.Value.Email}"));
        // Only entries found externally and never listed internally are included. Blank values are
        // skipped, and duplicates are removed ignoring case.
        var whatsappExterno = destinatarios.Values.Where(item => item.Perfil && !item.Manual && !string.IsNullOrWhiteSpace(item.Whatsapp)).Select(item => item.Whatsapp).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var emailExterno = destinatarios.Values.Where(item => item.Perfil && !item.Manual && !string.IsNullOrWhiteSpace(item.Email)).Select(item => item.Email).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return (destinatariosInternos, whatsappExterno, emailExterno);
    }

    /// <summary>
    /// Returns the user's profiles joined by commas, or "" when none are found. Results computed
    /// here are not written back to the cache.
    /// </summary>
    private string ObterPerfisUsuarioAlerta(string empresa, string usuario, string loginContexto)
    {
        // A non-empty cached set is returned without querying. The key is usuario as given,
        // untrimmed, while the cache stores trimmed keys.
        if (perfisUsuariosAlertas.TryGetValue(usuario ?? "", out var perfisCache) && perfisCache.Count > 0)
        {
            return string.Join(",", perfisCache);
        }

        var perfis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (var conn = new SQLiteConnection(fconexaop()))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                SELECT perfil FROM perfil
                 WHERE empresa=@empresa AND usuario=@usuario AND perfil<>''
                   AND (dashboards='' OR dashboards IS NULL);";
                    cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                    cmd.Parameters.AddWithValue("@usuario", usuario ?? "");
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Blank or null profiles are skipped, and the rest are trimmed. The
                            // set removes duplicates ignoring case.
                            if (!rd.IsDBNull(0) && !string.IsNullOrWhiteSpace(rd.GetString(0)))
                            {
                                perfis.Add(rd.GetString(0).Trim());
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logged under the user rather than the company, and the external source is still
            // tried.
            grava_log_job("erro perfil interno usuario alerta", ex.Message, usuario, 0);
        }

        try
        {
            var sqlExterno = obtem_externo("sql_externocad", empresa);
            var conexaoExterno = obtem_externo("conexao_externo", empresa);
            var tipoExterno = obtem_externo("tipo_externo", empresa);
            if (!string.IsNullOrWhiteSpace(sqlExterno) && !string.IsNullOrWhiteSpace(conexaoExterno) && !string.IsNullOrWhiteSpace(tipoExterno))
            {
                sqlExterno = sqlExterno.Replace("#login#", (loginContexto ?? "").Replace("'", "''"), StringComparison.OrdinalIgnoreCase)
                    .Replace("#senha#", (TelleNo.Architecture.Web.Controllers.ContextManager.GetValue("senha") ?? "").Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
                var dtExterno = ExecutaSQLDataTable(sqlExterno, conexaoExterno.Replace("path", mpathr()), acha_tipoc(tipoExterno.Trim()), "", "", 0, null, "", false);
                if (dtExterno is not null && dtExterno.Columns.Contains("login") && dtExterno.Columns.Contains("perfil"))
                {
                    foreach (System.Data.DataRow row in dtExterno.Rows)
                    {
                        // Only rows whose trimmed login equals the user, ignoring case, contribute
                        // profiles. No company filter is applied here.
                        if (string.Equals(snull(row["login"], "").Trim(), usuario?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var perfil in snull(row["perfil"], "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            {
                                perfis.Add(perfil);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            grava_log_job("erro perfil externo usuario alerta", ex.Message, usuario, 0);
        }

        return string.Join(",", perfis);
    }

    /// <summary>
    /// Ignores a blank user or profile and trims both. The set for a user is created when its first
    /// profile arrives, and repeated profiles are merged ignoring case.
    /// </summary>
    private void AdicionarPerfilUsuarioCache(string usuario, string perfil)
    {
        if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(perfil)) return;
        if (!perfisUsuariosAlertas.TryGetValue(usuario.Trim(), out var perfis))
        {
            perfis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            perfisUsuariosAlertas[usuario.Trim()] = perfis;
        }
        perfis.Add(perfil.Trim());
    }
}

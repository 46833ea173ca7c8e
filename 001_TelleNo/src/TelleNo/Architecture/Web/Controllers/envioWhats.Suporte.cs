/*
 * Helpers for the WhatsApp support channel: they turn embedded chart markers into text bar charts,
 * read values from a keyed SQLite store, decide whether a message belongs to the support channel
 * and which company it serves, check the sender against a client database, and run the support
 * conversation. The authorized flow goes in this order: a once-a-day greeting, then rejection of
 * openers, over-long questions and over-quota users, then a progress notice, then merging of short
 * follow-ups with the stored previous question, then an AI answer with a menu hint. Shared state
 * lives in the whatsapp key table and in two support tables, which GarantirEstruturasSuporteWhats
 * creates on each connection before they are used.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers;

public partial class envioWhats : BaseController
{
    /// <summary>
    /// Replaces each chart marker with a text block holding a bold title line and one row per
    /// label: a colour emoji, a ten-cell bar and the value in pt-BR format. A marker that fails to
    /// decode or parse, or whose lists are empty, is replaced by an empty string, so a bad chart
    /// vanishes instead of breaking the message.
    /// </summary>
    static string ConverterGraficosParaWhatsApp(string mensagem)
    {
        // The cheap substring test avoids running the regex on messages without markers; null or
        // blank input comes back unchanged.
        if (string.IsNullOrWhiteSpace(mensagem) || !mensagem.Contains("[[FENRAVEL_CHART:", StringComparison.Ordinal))
        {
            return mensagem;
        }

        // The pattern accepts only the standard base64 alphabet, so a marker containing any other
        // character does not match and stays in the text as it is.
        return Regex.Replace(mensagem, @"\[\[FENRAVEL_CHART:(?<dados>[A-Za-z0-9+/=]+)\]\]", match =>
        {
            try
            {
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups["dados"].Value));
                GraficoWhatsPayload? grafico = Newtonsoft.Json.JsonConvert.DeserializeObject<GraficoWhatsPayload>(json);
                if (grafico?.rotulos == null || grafico.valores == null || grafico.rotulos.Count == 0 || grafico.valores.Count == 0)
                {
                    return "";
                }

                // Only paired entries are drawn; with 3 labels and 2 values, two rows are produced
                // and the extra label is ignored.
                int quantidade = Math.Min(grafico.rotulos.Count, grafico.valores.Count);
                // The bar scale is the largest absolute value; when all values are zero it becomes
                // 1, so the division below never divides by zero.
                decimal maximo = grafico.valores.Take(quantidade).Select(Math.Abs).DefaultIfEmpty(1).Max();
                if (maximo <= 0)
                {
                    maximo = 1m;
                }

                // The pie total adds only positive values, so negative entries neither shrink the
                // total nor count toward it.
                decimal totalPositivo = grafico.valores.Take(quantidade).Where(valor => valor > 0).Sum();
                var conteudo = new StringBuilder();
                conteudo.AppendLine();
                conteudo.AppendLine("📊 *" + (string.IsNullOrWhiteSpace(grafico.titulo) ? "Gráfico" : grafico.titulo) + "*");

                string[] cores = { "🟦", "🟩", "🟨", "🟧", "🟥", "🟪", "🟫", "⬜" };
                for (int i = 0; i < quantidade; i++)
                {
                    decimal valor = grafico.valores[i];
                    // Pie charts with a positive total scale bars against that total, and every
                    // other chart scales against the maximum. For values 5 and 20 the maximum is
                    // 20, and 5/20*10 = 2.5 rounds to 2 (decimal rounding goes to even), giving
                    // two filled cells.
                    decimal referencia = string.Equals(grafico.tipo, "pizza", StringComparison.OrdinalIgnoreCase) && totalPositivo > 0 ? totalPositivo : maximo;
                    int caracteres = (int)Math.Round(Math.Abs(valor) / referencia * 10m);
                    // The clamp keeps at least one filled cell even for zero values, so every bar
                    // is exactly ten characters wide.
                    caracteres = Math.Clamp(caracteres, 1, 10);
                    string barra = new string('█', caracteres) + new string('░', 10 - caracteres);
                    // For a pie with values 1 and 3 the total is 4, so the rows get " — 25,0%" and
                    // " — 75,0%", with the pt-BR decimal comma.
                    string percentual = string.Equals(grafico.tipo, "pizza", StringComparison.OrdinalIgnoreCase) && totalPositivo > 0
                        ? " — " + ((valor / totalPositivo) * 100m).ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "%"
                        : "";
                    // Colours cycle through the eight emojis, so a ninth row reuses the first
                    // colour.
                    conteudo.AppendLine($"{cores[i % cores.Length]} *{grafico.rotulos[i]}* {barra} {valor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}{percentual}");
                }

                // TrimEnd drops only the trailing newline; the leading blank line stays and
                // separates the chart from the text before it.
                return conteudo.ToString().TrimEnd();
            }
            catch
            {
                // Any exception from base64 decoding, JSON parsing or formatting drops just this
                // marker, and the other markers are still processed.
                return "";
            }
        }, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Reads the named column of the whatsapp row stored under the given key and deciphers it.
    /// Single quotes in the key are doubled, but campo goes straight into the select list and must
    /// be a column name of that table. The method returns "" when there is no row.
    /// </summary>
    public string get_sqlite_(string chave, string campo)
    {
        string texto = "";
        var dts = ExecutaSQLDataTable("Select " + campo + " from whatsapp where chave='" + (chave ?? "").Replace("'", "''") + "'", fconexaowhats(), "sqlite");
        if (dts != null && dts.Rows.Count > 0)
        {
            // Only the first column of the first row is used; a database null becomes "" before
            // decifrar is called.
            texto = decifrar(snull(dts.Rows[0][0], ""), false, false, "");
        }
        return texto;
    }

    /// <summary>
    /// Same lookup as get_sqlite_, fixed to the dados column; the daily greeting and the follow-up
    /// context in this class read their state through it.
    /// </summary>
    public string get_sqlite(string chave)
    {
        string texto = "";
        var dts = ExecutaSQLDataTable("Select dados from whatsapp where chave='" + (chave ?? "").Replace("'", "''") + "'", fconexaowhats(), "sqlite");
        if (dts != null && dts.Rows.Count > 0)
        {
            texto = decifrar(snull(dts.Rows[0][0], ""), false, false, "");
        }

        return texto;

    }

    static string MontarMensagemAberturaChamados()
    {
        return
            "🎫 *Portal de Chamados FenraVel*\n\n" +
            "Por favor, acesse nosso portal de chamados utilizando o e-mail já usado anteriormente no antigo portal.\n\n" +
            "Clique em *Primeiro acesso* para definir uma nova senha.\n\n" +
            "🔗 https://portal.chamados.example/Login\n\n" +
            "Obrigado.\n" +
            "*FenraVel*";
    }

    /// <summary>
    /// Maps each known manual code to a title and link; any other code yields two empty strings.
    /// Success is judged only by a nonblank link.
    /// </summary>
    static bool TentarObterAtalhoManual(string codigo, out string titulo, out string link)
    {
        (titulo, link) = codigo switch
        {
            CodigoManualInteligenciaArtificial => ("Inteligência Artificial", "https://manuais.nuvem.example/Manuais/?ia_fenravel.htm"),
            CodigoManualWhatsApp => ("Integração com WhatsApp", "https://manuais.nuvem.example/Manuais/?gerenciamento_whatsapp.htm"),
            CodigoManualLinux => ("Instalação FenraVel Linux", "https://manuais.nuvem.example/Manuais/?instala__o_fenravel_web___linux.htm"),
            CodigoManualWindows => ("Instalação FenraVel Windows", "https://manuais.nuvem.example/Manuais/?instalando_e_configurando_o_iis.htm"),
            CodigoManualOutros => ("Outros itens do Manual Web", LinkManualWeb),
            _ => ("", "")
        };

        return !string.IsNullOrWhiteSpace(link);
    }

    /// <summary>
    /// Unknown codes get a fixed not-found text. The normal reply already ends with the MENU hint,
    /// so AdicionarRetornoMenuSuporte leaves it unchanged.
    /// </summary>
    static string MontarMensagemAtalhoManual(string codigo)
    {
        if (!TentarObterAtalhoManual(codigo, out string titulo, out string link))
        {
            return "Não foi possível localizar este item do manual.";
        }

        return
            "📚 *" + titulo + "*\n\n" +
            "🔗 " + link + "\n\n" +
            "↩️ Digite *MENU* para retornar.";
    }


    /// <summary>
    /// The channel counts as support when the received attendant number shares at least one
    /// normalized variant with the configured number. A built-in default number is used when the
    /// config entry is blank, and a blank received number never matches.
    /// </summary>
    private bool EhCanalSuporteFenraVel(string empresa, string numeroAtendenteRecebido)
    {
        string numeroAtendente = snull(cread(mpathr() + "/config.ini", "whatsappSuporteNumeroAtendente", "", 0), "");
        if (string.IsNullOrWhiteSpace(numeroAtendente))
        {
            numeroAtendente = "555100000000";
        }

        HashSet<string> variantesConfigurado = VariantesComparacaoSuporte(numeroAtendente);
        return !string.IsNullOrWhiteSpace(numeroAtendenteRecebido) &&
               VariantesComparacaoSuporte(numeroAtendenteRecebido).Overlaps(variantesConfigurado);
    }

    /// <summary>
    /// Resolves the company in this order: the company received in the request, then the
    /// empresaSuporteWhats config entry, then a fallback. The fallback needs both a matching
    /// attendant number and, for Z-API integrations, a matching instance id; it then takes one
    /// company row found by a fixed name. Every other path, including a logged exception, returns
    /// "".
    /// </summary>
    private string ResolverEmpresaSuporteFenraVel(string empresaRecebida, string numeroAtendenteRecebido, string instanciaAtendenteRecebida)
    {
        if (!string.IsNullOrWhiteSpace(empresaRecebida))
        {
            return empresaRecebida.Trim();
        }

        string empresaCanalSuporte = snull(cread(mpathr() + "/config.ini", "empresaSuporteWhats", "", 0), "");

        if (!string.IsNullOrWhiteSpace(empresaCanalSuporte))
        {
            return empresaCanalSuporte.Trim();
        }

        try
        {
            HashSet<string> variantesRecebidas = VariantesComparacaoSuporte(numeroAtendenteRecebido);
            string numeroConfigurado = snull(cread(mpathr() + "/config.ini", "whatsappSuporteNumeroAtendente", "", 0), "");
            if (string.IsNullOrWhiteSpace(numeroConfigurado))
            {
                numeroConfigurado = "555100000000";
            }

            bool atendenteBate = variantesRecebidas.Count > 0 &&
                                 VariantesComparacaoSuporte(numeroConfigurado).Overlaps(variantesRecebidas);

            string tipoIntegracao = snull(cread(mpathr() + "/config.ini", "ddltipoIntegracaoWhatsApp", "", 0), "");
            string instanciaConfigurada = snull(cread(mpathr() + "/config.ini", "zapiInstanceId", "", 0), "");
            // Hyphens and spaces are removed, so "Z-API", "Z API" and "zapi" all compare equal to
            // ZAPI without regard to case.
            string tipoNormalizado = tipoIntegracao.Replace("-", "").Replace(" ", "");
            bool instanciaBate = tipoNormalizado.Equals("ZAPI", StringComparison.OrdinalIgnoreCase) &&
                                 !string.IsNullOrWhiteSpace(instanciaAtendenteRecebida) &&
                                 !string.IsNullOrWhiteSpace(instanciaConfigurada) &&
                                 string.Equals(instanciaConfigurada.Trim(), instanciaAtendenteRecebida.Trim(), StringComparison.OrdinalIgnoreCase);

            if (!atendenteBate || !instanciaBate)
            {
                return "";
            }

            // The lookup lowercases the stored name and uses LIMIT 1, so exactly one company is
            // returned even if several rows match.
            DataTable dtEmp = ExecutaSQLDataTable("SELECT empresa FROM empresas WHERE lower(empresa)='teste' LIMIT 1", fconexaoemp(), "sqlite");
            if (dtEmp != null && dtEmp.Rows.Count > 0)
            {
                return snull(dtEmp.Rows[0]["empresa"], "").Trim();
            }
        }
        catch (Exception ex)
        {
            grava_log_whats("Erro suporte Whats - resolver empresa do canal", ex.Message, instanciaAtendenteRecebida, "", "");
        }

        return "";
    }

    /// <summary>
    /// The greeting is shown at most once per company and phone per local calendar day. Today's
    /// yyyyMMdd is stored under a per-pair key, so later calls on the same day return "". The
    /// period uses the local hour: before 12 gives "bom dia", 12 to 17 gives "boa tarde", and 18 or
    /// later gives "boa noite".
    /// </summary>
    private string ObterSaudacaoPortalDoDia(string empresa, string telefone)
    {
        string chaveSaudacao = "suporte_saudacao_dia_" + empresa + "_" + telefone;
        string hoje = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        if (string.Equals(get_sqlite(chaveSaudacao), hoje, StringComparison.Ordinal))
        {
            return "";
        }

        set_sqlite(chaveSaudacao, hoje);
        string periodo = DateTime.Now.Hour < 12 ? "bom dia" : DateTime.Now.Hour < 18 ? "boa tarde" : "boa noite";
        return "💡 *FenraVel Portal | Suporte*" + vbline + "Olá, " + periodo + "!" + vbline + vbline;
    }

    /// <summary>
    /// Finds the client database in this order. A configured path is used as given when it is
    /// rooted, or resolved against mpathr() when it is relative. Otherwise the search checks the
    /// mpathr() directory and up to five parents for
    /// ContratosRecorrentes/App_Data/contratos-recorrentes.db. If none is found, a fixed relative
    /// path is returned without checking that it exists; the caller checks.
    /// </summary>
    private string ObterCaminhoContratosRecorrentes()
    {
        string configurado = snull(cread(mpathr() + "/config.ini", "contratosRecorrentesDb", "", 0), "");
        if (!string.IsNullOrWhiteSpace(configurado))
        {
            string configuradoCompleto = Path.IsPathRooted(configurado)
                ? configurado
                : Path.GetFullPath(Path.Combine(mpathr(), configurado));
            return configuradoCompleto;
        }

        DirectoryInfo? atual = new DirectoryInfo(Path.GetFullPath(mpathr()));
        for (int nivel = 0; atual != null && nivel < 6; nivel++, atual = atual.Parent)
        {
            string candidato = Path.Combine(atual.FullName, "ContratosRecorrentes", "App_Data", "contratos-recorrentes.db");
            if (System.IO.File.Exists(candidato))
            {
                return candidato;
            }
        }

        return Path.GetFullPath(Path.Combine(mpathr(), "..", "ContratosRecorrentes", "src", "ContratosRecorrentes.Web", "App_Data", "contratos-recorrentes.db"));
    }

    /// <summary>
    /// Expands a number into its Brazilian variants and keeps only their digits, dropping empty
    /// results. Two numbers are treated as the same when their sets overlap.
    /// </summary>
    private static HashSet<string> VariantesComparacaoSuporte(string numero)
    {
        return VariantesNumeroBrasil(numero)
            .Select(x => Regex.Replace(x ?? "", @"\D", ""))
            .Where(x => x.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The result has three cases. When the file is missing or the query fails, the default result
    /// reports the base as unavailable. When the number has no digits or matches no one, the base
    /// is available but the sender is not authorized. The first active technical client with a
    /// matching number authorizes the sender and supplies the name.
    /// </summary>
    private ClienteTecnicoWhatsResultado ValidarClienteTecnicoWhats(string numero)
    {
        string caminhoBase = ObterCaminhoContratosRecorrentes();
        if (!System.IO.File.Exists(caminhoBase))
        {
            grava_log_whats("Erro suporte Whats - base Contratos Recorrentes não encontrada", caminhoBase, "", "", "");
            return new ClienteTecnicoWhatsResultado();
        }

        HashSet<string> recebidos = VariantesComparacaoSuporte(numero);
        if (recebidos.Count == 0)
        {
            return new ClienteTecnicoWhatsResultado { BaseDisponivel = true };
        }

        try
        {
            // The connection is opened read-only, so this check can never write to the client
            // database.
            using var conexao = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = caminhoBase,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
            }.ToString());
            conexao.Open();

            using var comando = conexao.CreateCommand();
            comando.CommandText = @"
SELECT c.RazaoSocial, c.NomeFantasia, c.Celular, u.WhatsApp
FROM Clientes c
LEFT JOIN Usuarios u ON u.ClienteId = c.Id AND u.Ativo = 1
WHERE c.ClienteTecnico = 1 AND c.Ativo = 1";
            using var leitor = comando.ExecuteReader();
            while (leitor.Read())
            {
                string celular = leitor.IsDBNull(2) ? "" : leitor.GetString(2);
                string whatsappUsuario = leitor.IsDBNull(3) ? "" : leitor.GetString(3);
                // The mobile number and the user's WhatsApp are joined and split on semicolons, so
                // a field holding several numbers is checked number by number. The LEFT JOIN
                // yields one row per active user, or one row with a null WhatsApp when the client
                // has none.
                IEnumerable<string> cadastrados = (celular + ";" + whatsappUsuario).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                bool bate = cadastrados.Any(cadastrado => VariantesComparacaoSuporte(cadastrado).Overlaps(recebidos));
                if (bate)
                {
                    // The display name is NomeFantasia when it is nonblank, otherwise RazaoSocial.
                    string nome = !leitor.IsDBNull(1) && !string.IsNullOrWhiteSpace(leitor.GetString(1))
                        ? leitor.GetString(1)
                        : leitor.GetString(0);
                    return new ClienteTecnicoWhatsResultado { BaseDisponivel = true, Autorizado = true, Nome = nome };
                }
            }

            return new ClienteTecnicoWhatsResultado { BaseDisponivel = true };
        }
        catch (Exception ex)
        {
            grava_log_whats("Erro suporte Whats - consulta clientes técnicos", ex.Message, "", "", "");
            return new ClienteTecnicoWhatsResultado();
        }
    }

    /// <summary>
    /// Creates the usage-log table, its lookup index and the registration table when they are
    /// absent. It is idempotent and runs on every connection before that connection queries these
    /// tables.
    /// </summary>
    private void GarantirEstruturasSuporteWhats(System.Data.SQLite.SQLiteConnection conn)
    {
        using var comando = conn.CreateCommand();
        comando.CommandText = @"
CREATE TABLE IF NOT EXISTS whatsapp_suporte_uso (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    empresa TEXT NOT NULL,
    telefone TEXT NOT NULL,
    criado_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_whatsapp_suporte_uso_consulta
    ON whatsapp_suporte_uso (empresa, telefone, criado_utc);
CREATE TABLE IF NOT EXISTS whatsapp_suporte_cadastro (
    empresa TEXT NOT NULL,
    telefone TEXT NOT NULL,
    etapa TEXT NOT NULL,
    nome TEXT,
    empresa_informada TEXT,
    email TEXT,
    status TEXT NOT NULL,
    criado_utc TEXT NOT NULL,
    atualizado_utc TEXT NOT NULL,
    PRIMARY KEY (empresa, telefone)
);";
        comando.ExecuteNonQuery();

        // Adds the email column to registration tables created without it. When the column already
        // exists the ALTER fails and the error is deliberately ignored.
        try
        {
            using var comandoEmail = conn.CreateCommand();
            comandoEmail.CommandText = "ALTER TABLE whatsapp_suporte_cadastro ADD COLUMN email TEXT";
            comandoEmail.ExecuteNonQuery();
        }
        catch
        {
            // Coluna já existente.
        }
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative config value falls back to the default; for example
    /// "abc" or "0" yields padrao.
    /// </summary>
    private int LerLimiteSuporteWhats(string chave, int padrao)
    {
        string valor = snull(cread(mpathr() + "/config.ini", chave, "", 0), "");
        return int.TryParse(valor, out int numero) && numero > 0 ? numero : padrao;
    }

    /// <summary>
    /// Sliding-window quota. Inside one transaction it counts the pair's uses in the last hour and
    /// the last 24 hours and refuses when either count has reached its limit. Otherwise it records
    /// this use and purges entries older than 30 days. Any exception is logged and also returns
    /// false, so a database error refuses the question just as the quota would.
    /// </summary>
    private bool TentarRegistrarUsoSuporteWhats(string empresa, string telefone)
    {
        try
        {
            using var conn = new System.Data.SQLite.SQLiteConnection(fconexaowhats());
            conn.Open();
            GarantirEstruturasSuporteWhats(conn);
            using var transacao = conn.BeginTransaction();
            DateTime agora = DateTime.UtcNow;
            // All timestamps are UTC round-trip ISO strings in one fixed format, so the text
            // comparisons >= and < in SQL order them chronologically.
            string corteHora = agora.AddHours(-1).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            string corteDia = agora.AddDays(-1).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            int limiteHora = LerLimiteSuporteWhats("whatsappSuporteLimiteHora", 10);
            int limiteDia = LerLimiteSuporteWhats("whatsappSuporteLimiteDia", 30);

            using var consulta = conn.CreateCommand();
            consulta.Transaction = transacao;
            consulta.CommandText = @"
SELECT
    SUM(CASE WHEN criado_utc >= @hora THEN 1 ELSE 0 END),
    SUM(CASE WHEN criado_utc >= @dia THEN 1 ELSE 0 END)
FROM whatsapp_suporte_uso
WHERE empresa = @empresa AND telefone = @telefone";
            consulta.Parameters.AddWithValue("@hora", corteHora);
            consulta.Parameters.AddWithValue("@dia", corteDia);
            consulta.Parameters.AddWithValue("@empresa", empresa);
            consulta.Parameters.AddWithValue("@telefone", telefone);
            using var leitor = consulta.ExecuteReader();
            // An aggregate query always returns one row, but SUM over no matching rows is NULL,
            // which the IsDBNull checks turn into 0.
            leitor.Read();
            int usadoHora = leitor.IsDBNull(0) ? 0 : Convert.ToInt32(leitor.GetValue(0));
            int usadoDia = leitor.IsDBNull(1) ? 0 : Convert.ToInt32(leitor.GetValue(1));
            // The reader is closed before the insert command runs on the same connection and
            // transaction.
            leitor.Close();

            // With the defaults of 10 per hour and 30 per day, once ten uses have been recorded in
            // the past hour the eleventh is refused, even when the daily count is lower.
            if (usadoHora >= limiteHora || usadoDia >= limiteDia)
            {
                transacao.Rollback();
                return false;
            }

            using var insercao = conn.CreateCommand();
            insercao.Transaction = transacao;
            insercao.CommandText = @"
INSERT INTO whatsapp_suporte_uso (empresa, telefone, criado_utc)
VALUES (@empresa, @telefone, @agora);
DELETE FROM whatsapp_suporte_uso WHERE criado_utc < @limpeza;";
            insercao.Parameters.AddWithValue("@empresa", empresa);
            insercao.Parameters.AddWithValue("@telefone", telefone);
            insercao.Parameters.AddWithValue("@agora", agora.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            insercao.Parameters.AddWithValue("@limpeza", agora.AddDays(-30).ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            insercao.ExecuteNonQuery();
            transacao.Commit();
            return true;
        }
        catch (Exception ex)
        {
            grava_log_whats("Erro suporte Whats - controle de consumo", ex.Message, empresa, "", "");
            return false;
        }
    }

    /// <summary>
    /// Lowercases the text and strips everything except letters, digits and whitespace; both "ola"
    /// and "olá" are listed because accented letters survive the strip. "Olá!" becomes "olá" and
    /// matches. A message made only of punctuation, such as "?", becomes "" and also counts as an
    /// opener.
    /// </summary>
    private static bool EhAberturaSuporte(string mensagem)
    {
        string normalizada = Regex.Replace((mensagem ?? "").Trim().ToLowerInvariant(), @"[^\p{L}\p{N}\s]", "");
        return normalizada is "" or "suporte" or "atendimento" or "oi" or "ola" or "olá" or
               "quero suporte" or "preciso de suporte" or "quero atendimento" or
               "bom dia" or "boa tarde" or "boa noite";
    }

    /// <summary>
    /// A short reply of at most 140 characters that is an agreement word, or that starts with one
    /// of the listed words followed by a space, is wrapped with the stored previous question into a
    /// single prompt. "não" alone does not match, because the space is required. The result,
    /// combined or not, is stored as the context for the next message.
    /// </summary>
    private string PrepararPerguntaSuporteComContexto(string pergunta, string telefone)
    {
        string atual = (pergunta ?? "").Trim();
        string chave = "suporte_ultima_pergunta_" + telefone;
        string anterior = get_sqlite(chave);
        string normalizada = atual.ToLowerInvariant();
        bool complemento = atual.Length <= 140 && (
            normalizada == "sim" || normalizada == "isso" || normalizada == "exato" || normalizada == "correto" ||
            normalizada.StartsWith("não ") || normalizada.StartsWith("nao ") || normalizada.StartsWith("mas ") ||
            normalizada.StartsWith("quis dizer") || normalizada.StartsWith("corrigindo") ||
            normalizada.StartsWith("no ") || normalizada.StartsWith("na "));

        string combinada = complemento && !string.IsNullOrWhiteSpace(anterior)
            ? "Dúvida em andamento:\n" + anterior + "\n\nComplemento mais recente do usuário:\n" + atual +
              "\n\nResponda agora à dúvida completa, considerando a correção mais recente."
            : atual;

        if (combinada.Length > 2400)
        {
            // Keeps the last 2400 characters, so the newest complement and the closing instruction
            // survive and the start of the earlier question is cut off.
            combinada = combinada.Substring(combinada.Length - 2400);
        }

        set_sqlite(chave, combinada.Replace("'", "''"));
        return combinada;
    }

    /// <summary>
    /// When ispostman is true nothing is sent. The message is returned in both modes, so the caller
    /// always gets the reply text. A non-empty result from enviawhats is logged as a send error and
    /// not thrown.
    /// </summary>
    async Task<string> EnviarMensagemSuporteWhatsAsync(
        string telefone,
        string mensagem,
        string whatsAppApiUrlBase,
        bool ispostman,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao,
        string empresa)
    {
        if (!ispostman)
        {
            string retornoEnvio = await enviawhats(telefone, mensagem, whatsAppApiUrlBase, false, whatsappInstanciaKey, tokenfree, sessao, empresa, "");
            if (!string.IsNullOrWhiteSpace(retornoEnvio))
            {
                grava_log_whats("Erro envio suporte Whats", retornoEnvio, telefone, "", "");
            }
        }

        return mensagem;
    }

    async Task<string> ProcessarSuporteAutorizadoAsync(
        string pergunta,
        string telefone,
        string empresa,
        string whatsAppApiUrlBase,
        bool ispostman,
        string whatsappInstanciaKey,
        string tokenfree,
        string sessao)
    {
        // The greeting is computed first so that it prefixes whichever reply follows, rejection
        // replies included; the day is marked as greeted here.
        string saudacaoPortal = ObterSaudacaoPortalDoDia(empresa, telefone);

        if (string.IsNullOrWhiteSpace(pergunta) || EhAberturaSuporte(pergunta))
        {
            // An opener clears the stored context, so the next question is not merged with an
            // older conversation.
            set_sqlite("suporte_ultima_pergunta_" + telefone, "");
            return await EnviarMensagemSuporteWhatsAsync(
                telefone,
                AdicionarRetornoMenuSuporte(saudacaoPortal + "💡 *Suporte FenraVel*\n\nEnvie sua dúvida sobre a utilização do FenraVel."),
                whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
        }

        int limiteCaracteres = LerLimiteSuporteWhats("whatsappSuporteMaxCaracteres", 1000);
        if (pergunta.Length > limiteCaracteres)
        {
            return await EnviarMensagemSuporteWhatsAsync(
                telefone,
                AdicionarRetornoMenuSuporte(saudacaoPortal + $"Sua dúvida está muito longa. Resuma em até {limiteCaracteres} caracteres."),
                whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
        }

        // The quota is checked only after the length check, so a question rejected for length does
        // not use up a consultation.
        if (!TentarRegistrarUsoSuporteWhats(empresa, telefone))
        {
            return await EnviarMensagemSuporteWhatsAsync(
                telefone,
                AdicionarRetornoMenuSuporte(saudacaoPortal + "Você atingiu o limite de consultas de suporte. Tente novamente mais tarde."),
                whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
        }

        if (!ispostman)
        {
            // The progress notice is sent only for real sends and is not part of the returned
            // text.
            await EnviarMensagemSuporteWhatsAsync(
                telefone,
                "🔎 Consultando a ajuda do FenraVel...",
                whatsAppApiUrlBase, false, whatsappInstanciaKey, tokenfree, sessao, empresa);
        }

        string perguntaComContexto = PrepararPerguntaSuporteComContexto(pergunta, telefone);
        // The AI answer is produced through DefaultWebController, resolved from this request's
        // service provider.
        DefaultWebController controller = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<DefaultWebController>(this.HttpContext.RequestServices);
        string resposta = await GerarRespostaIAOficialSuporteWhats(perguntaComContexto, pergunta, telefone, empresa, controller);

        resposta = saudacaoPortal + "💡 *Suporte FenraVel*\n\n" + FormatarRespostaWhatsApp(resposta, false);

        resposta = AdicionarRetornoMenuSuporte(resposta);
        return await EnviarMensagemSuporteWhatsAsync(telefone, resposta, whatsAppApiUrlBase, ispostman, whatsappInstanciaKey, tokenfree, sessao, empresa);
    }

    /// <summary>
    /// Skips the hint when "*MENU*" already appears in any letter case, so replies built with the
    /// hint never show it twice.
    /// </summary>
    private static string AdicionarRetornoMenuSuporte(string mensagem)
    {
        if (mensagem.Contains("*MENU*", StringComparison.OrdinalIgnoreCase))
        {
            return mensagem;
        }

        return mensagem.TrimEnd() + "\n\n↩️ Digite *MENU* para retornar.";
    }

    /// <summary>
    /// Returns null when the company and phone pair has no row; null columns are read as "".
    /// </summary>
    private CadastroSuporteWhatsEstado? ObterCadastroSuporteWhats(string empresa, string telefone)
    {
        using var conn = new System.Data.SQLite.SQLiteConnection(fconexaowhats());
        conn.Open();
        GarantirEstruturasSuporteWhats(conn);
        using var comando = conn.CreateCommand();
        comando.CommandText = @"
SELECT etapa, nome, empresa_informada, email, status
FROM whatsapp_suporte_cadastro
WHERE empresa = @empresa AND telefone = @telefone";
        comando.Parameters.AddWithValue("@empresa", empresa);
        comando.Parameters.AddWithValue("@telefone", telefone);
        using var leitor = comando.ExecuteReader();
        if (!leitor.Read()) return null;
        return new CadastroSuporteWhatsEstado
        {
            Etapa = leitor.IsDBNull(0) ? "" : leitor.GetString(0),
            Nome = leitor.IsDBNull(1) ? "" : leitor.GetString(1),
            EmpresaInformada = leitor.IsDBNull(2) ? "" : leitor.GetString(2),
            Email = leitor.IsDBNull(3) ? "" : leitor.GetString(3),
            Status = leitor.IsDBNull(4) ? "" : leitor.GetString(4)
        };
    }

    /// <summary>
    /// An upsert keyed by company and phone. criado_utc is written only on the first insert,
    /// because the update branch leaves it alone. A call that omits email stores an empty email for
    /// the pair.
    /// </summary>
    private void SalvarCadastroSuporteWhats(string empresa, string telefone, string etapa, string nome, string empresaInformada, string status, string email = "")
    {
        using var conn = new System.Data.SQLite.SQLiteConnection(fconexaowhats());
        conn.Open();
        GarantirEstruturasSuporteWhats(conn);
        using var comando = conn.CreateCommand();
        comando.CommandText = @"
INSERT INTO whatsapp_suporte_cadastro
    (empresa, telefone, etapa, nome, empresa_informada, email, status, criado_utc, atualizado_utc)
VALUES
    (@empresa, @telefone, @etapa, @nome, @empresaInformada, @email, @status, @agora, @agora)
ON CONFLICT(empresa, telefone) DO UPDATE SET
    etapa = excluded.etapa,
    nome = excluded.nome,
    empresa_informada = excluded.empresa_informada,
    email = excluded.email,
    status = excluded.status,
    atualizado_utc = excluded.atualizado_utc";
        comando.Parameters.AddWithValue("@empresa", empresa);
        comando.Parameters.AddWithValue("@telefone", telefone);
        comando.Parameters.AddWithValue("@etapa", etapa);
        comando.Parameters.AddWithValue("@nome", nome ?? "");
        comando.Parameters.AddWithValue("@empresaInformada", empresaInformada ?? "");
        comando.Parameters.AddWithValue("@email", email ?? "");
        comando.Parameters.AddWithValue("@status", status);
        comando.Parameters.AddWithValue("@agora", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        comando.ExecuteNonQuery();
    }
}

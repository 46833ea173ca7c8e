/*
 * Lists, saves and offers for choice the data sources the WhatsApp agents read, all kept in
 * FontesDadosAgentes of the alerts database, together with the prompts that let a chat user pick a
 * connection or a field. ListarFontesWhats reads the company's active sources, merges their column
 * lists through LerCamposFonte and, for logins other than adm or master, narrows them by the rules
 * in PermissoesAssistente. SalvarFonteWhats stores a source built during a chat and writes its
 * columns in a form LerCamposFonte reads back. Both methods that open the alerts database call
 * GarantirTabelasFontesWhats first, so they also work on a database where those tables do not
 * exist yet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    // The data sources that the agents read (FontesDadosAgentes in Alertas.db, kept by the Agentes
    // screen) and the field prompts built from their columns.
    public sealed partial class EnvioWhatsAgentes : BaseController
    {
        /// <summary>
        /// The company's active sources that the login may use. "adm" and "master" see all; for
        /// the others a user rule in PermissoesAssistente (RecursoTipo 'fonte') wins, then any
        /// profile rule, then the legacy rule (creator or listed in UsuariosAutorizados). The
        /// rules also set which sources block free questions and agent creation.
        /// </summary>
        private List<FonteWhatsResumo> ListarFontesWhats(string empresa, string login)
        {
            var fontes = new List<FonteWhatsResumo>();
            login ??= "";
            // Compared without regard to case, so "ADM" or "Master" also sees every source and
            // skips the permission step below.
            bool administrador = login.Equals("adm", StringComparison.OrdinalIgnoreCase) || login.Equals("master", StringComparison.OrdinalIgnoreCase);
            try
            {
                using var con = new SQLiteConnection(fconexaoalertas());
                con.Open();
                GarantirTabelasFontesWhats(con);
                using (var cmd = con.CreateCommand())
                {
                    // Sources whose Ativo is null or anything other than "false" (case ignored)
                    // count as active, and the coalesce calls let every text column be read with
                    // GetString without null checks.
                    cmd.CommandText = @"SELECT Id, Nome, coalesce(Descricao,''), Conexao, Query, coalesce(CamposJson,'[]'), coalesce(CriadoPor,''),
       coalesce(UsuariosAutorizados,''), coalesce(SegmentosAutorizados,''), coalesce(BloquearPerguntaLivre,0),
       coalesce(BloquearCriarAgente,0), coalesce(DicionarioJson,'[]')
  FROM FontesDadosAgentes
 WHERE lower(Empresa)=lower(@empresa) AND (Ativo IS NULL OR lower(Ativo)<>'false')
 ORDER BY Nome";
                    cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
                    using var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        var fonte = new FonteWhatsResumo
                        {
                            Id = dr.GetInt64(0),
                            Nome = dr.GetString(1),
                            Descricao = dr.GetString(2),
                            Conexao = dr.GetString(3),
                            Query = dr.GetString(4),
                            BloquearPerguntaLivre = Convert.ToInt32(dr.GetValue(9)) == 1,
                            BloquearCriarAgente = Convert.ToInt32(dr.GetValue(10)) == 1,
                            SegmentosAutorizados = dr.GetString(8).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                        };
                        // Columns come from CamposJson and then DicionarioJson into the same
                        // lists, so a name already listed from the first is not added again, and a
                        // friendly label from the dictionary replaces one from CamposJson.
                        LerCamposFonte(dr.GetString(5), fonte);
                        LerCamposFonte(dr.GetString(11), fonte);
                        var criador = dr.GetString(6).Trim();
                        // The creator must match the trimmed login. UsuariosAutorizados is split
                        // on commas only, each entry is trimmed, and a match ignores case.
                        fonte.LegadoAutorizado = administrador
                            || criador.Equals(login.Trim(), StringComparison.OrdinalIgnoreCase)
                            || dr.GetString(7).Split(',').Any(u => u.Trim().Equals(login, StringComparison.OrdinalIgnoreCase));
                        fontes.Add(fonte);
                    }
                }
                if (!administrador)
                {
                    var perfis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The login's profiles come from the profiles database, not the alerts one;
                    // the values are put into the SQL text through Sql(). A null table leaves the
                    // set empty, so no profile rule below can match.
                    var dtPerfis = ExecutaSQLDataTable("SELECT perfil FROM perfil WHERE empresa='" + Sql(empresa) + "' AND usuario='" + Sql(login) + "' AND perfil IS NOT NULL", fconexaop(), "sqlite");
                    if (dtPerfis != null)
                        foreach (DataRow linha in dtPerfis.Rows)
                            perfis.Add(Convert.ToString(linha["perfil"])?.Trim() ?? "");
                    var contexto = new PermissoesFonteContexto
                    {
                        individuais = new Dictionary<string, (bool, bool, bool)>(StringComparer.OrdinalIgnoreCase),
                        herdadas = new Dictionary<string, (bool, bool, bool)>(StringComparer.OrdinalIgnoreCase)
                    };
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT SujeitoTipo,Sujeito,RecursoId,PodeUsar,PerguntaLivre,CriarAgente FROM PermissoesAssistente WHERE lower(Empresa)=lower(@e) AND RecursoTipo='fonte'";
                        cmd.Parameters.AddWithValue("@e", empresa ?? "");
                        using var dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            // Each flag is true only when its column holds exactly 1: PodeUsar,
                            // PerguntaLivre, CriarAgente.
                            var regra = (dr.GetInt32(3) == 1, dr.GetInt32(4) == 1, dr.GetInt32(5) == 1);
                            var tipo = dr.GetString(0);
                            var recurso = dr.GetString(2);
                            // A rule for this user replaces any earlier one read for the same
                            // source, so the last row read wins.
                            if (tipo.Equals("usuario", StringComparison.OrdinalIgnoreCase) && dr.GetString(1).Equals(login, StringComparison.OrdinalIgnoreCase))
                                contexto.individuais[recurso] = regra;
                            else if (tipo.Equals("perfil", StringComparison.OrdinalIgnoreCase) && perfis.Contains(dr.GetString(1)))
                            {
                                // The first profile rule for a source starts from an all-false
                                // tuple. Each later one is OR-ed in, so profiles widen access:
                                // (1,0,0) from one profile and (0,1,0) from another give
                                // (true,true,false).
                                var atual = contexto.herdadas.GetValueOrDefault(recurso);
                                contexto.herdadas[recurso] = (atual.PermiteBase || regra.Item1, atual.PermitePerguntaLivre || regra.Item2, atual.PermiteCriarAgente || regra.Item3);
                            }
                        }
                    }
                    // Filtering runs only after both rule sets and the legacy flag of every source
                    // are loaded.
                    fontes = fontes.Where(contexto.FonteAutorizada).ToList();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so callers always get a list back.
                grava_log("WhatsApp Agentes - listar fontes", ex.Message, empresa ?? "", 0);
            }
            return fontes;
        }

        /// <summary>Columns come as ["a", ...] or [{"campo"|"nome": .., "amigavel": ..}, ...].</summary>
        private static void LerCamposFonte(string json, FonteWhatsResumo fonte)
        {
            JArray itens;
            // Blank text counts as an empty array, and text that is not a JSON array leaves the
            // source unchanged.
            try { itens = JArray.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json); }
            catch { return; }
            foreach (var item in itens)
            {
                // A plain entry is used trimmed; for an object the name is looked up under "campo"
                // or "nome".
                var campo = item is JObject o ? ObterValorPropriedade(o, "campo", "nome") : item.ToString().Trim();
                if (string.IsNullOrWhiteSpace(campo)) continue;
                // Names are unique without regard to case: ["Valor",
                // {"nome":"valor","amigavel":"Total"}] keeps only "Valor" in Campos, and the label
                // "Total" is stored under "valor".
                if (!fonte.Campos.Contains(campo, StringComparer.OrdinalIgnoreCase)) fonte.Campos.Add(campo);
                var amigavel = item is JObject a ? ObterValorPropriedade(a, "amigavel") : "";
                if (!string.IsNullOrWhiteSpace(amigavel)) fonte.CamposAmigaveis[campo] = amigavel;
            }
        }

        private static void GarantirTabelasFontesWhats(SQLiteConnection con)
        {
            using var cmd = con.CreateCommand();
            // Both statements run in one command, and IF NOT EXISTS makes the call harmless when
            // the tables are already there.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS FontesDadosAgentes (Id INTEGER PRIMARY KEY AUTOINCREMENT, Empresa TEXT NOT NULL, Projeto TEXT,
 Nome TEXT NOT NULL, Descricao TEXT, Conexao TEXT NOT NULL, Query TEXT NOT NULL, CamposJson TEXT, Ativo TEXT, CriadoPor TEXT, CriadoEm TEXT,
 AtualizadoEm TEXT, UsuariosAutorizados TEXT, SegmentosAutorizados TEXT, BloquearPerguntaLivre INTEGER DEFAULT 0,
 BloquearCriarAgente INTEGER DEFAULT 0, DicionarioJson TEXT);
CREATE TABLE IF NOT EXISTS PermissoesAssistente(Empresa TEXT NOT NULL, SujeitoTipo TEXT NOT NULL, Sujeito TEXT NOT NULL,
 RecursoTipo TEXT NOT NULL, RecursoId TEXT NOT NULL, PodeUsar INTEGER DEFAULT 0, PerguntaLivre INTEGER DEFAULT 0, CriarAgente INTEGER DEFAULT 0,
 PRIMARY KEY(Empresa,SujeitoTipo,Sujeito,RecursoTipo,RecursoId));";
            cmd.ExecuteNonQuery();
        }

        /// <summary>Saves the source tested over chat, created by the login, and returns it.</summary>
        private FonteWhatsResumo SalvarFonteWhats(CriacaoAgenteWhatsEstado estado, string empresa, string login)
        {
            using var con = new SQLiteConnection(fconexaoalertas());
            con.Open();
            GarantirTabelasFontesWhats(con);
            // Local time in a sortable text form; the same value fills CriadoEm and AtualizadoEm.
            var agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var cmd = con.CreateCommand();
            // The INSERT and last_insert_rowid() run in one command on the same connection, so
            // ExecuteScalar returns the Id of the row just added. The source is stored as active,
            // with project MYBI_AI and an empty description.
            cmd.CommandText = @"INSERT INTO FontesDadosAgentes (Empresa, Projeto, Nome, Descricao, Conexao, Query, CamposJson, Ativo, CriadoPor, CriadoEm, AtualizadoEm)
 VALUES (@empresa, 'MYBI_AI', @nome, '', @conexao, @query, @campos, 'true', @login, @agora, @agora); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@empresa", empresa ?? "");
            cmd.Parameters.AddWithValue("@nome", estado.NovaFonteNome ?? "");
            cmd.Parameters.AddWithValue("@conexao", estado.NovaFonteConexao ?? "");
            cmd.Parameters.AddWithValue("@query", estado.NovaFonteQuery ?? "");
            // Columns are saved as objects with a "nome" key, one of the forms LerCamposFonte
            // reads.
            cmd.Parameters.AddWithValue("@campos", new JArray(estado.Campos.Select(c => new JObject { ["nome"] = c })).ToString(Newtonsoft.Json.Formatting.None));
            cmd.Parameters.AddWithValue("@login", login ?? "");
            cmd.Parameters.AddWithValue("@agora", agora);
            var id = Convert.ToInt64(cmd.ExecuteScalar());
            // The returned copy marks the source as allowed because the login is its creator.
            // Description, segments and the block flags keep their defaults.
            return new FonteWhatsResumo
            {
                Id = id,
                Nome = estado.NovaFonteNome ?? "",
                Conexao = estado.NovaFonteConexao ?? "",
                Query = estado.NovaFonteQuery ?? "",
                Campos = estado.Campos.ToList(),
                LegadoAutorizado = true
            };
        }

        /// <summary>The company's shared connections (those not tied to one user), by name.</summary>
        private List<string> ListarConexoesFonte(string empresa)
        {
            // Only connections with no user count as shared, and GROUP BY collapses rows with the
            // same name into one entry.
            var dt = ExecutaSQLDataTable("SELECT nome FROM conexoes WHERE empresa='" + Sql(empresa) + "' AND coalesce(usuario,'')='' AND coalesce(nome,'')<>'' GROUP BY nome ORDER BY nome", fconexaocon(), "sqlite");
            return dt == null ? new List<string>() : dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["nome"])).ToList();
        }

        private string MontarEscolhaConexaoFonte(string empresa)
        {
            var conexoes = ListarConexoesFonte(empresa);
            if (conexoes.Count == 0) return "Nenhuma conexão está cadastrada para a empresa.";
            var sb = new StringBuilder("Qual *conexão* a fonte deve usar?\n\n");
            // Numbered from 1 in the order ListarConexoesFonte returns, so ObterOpcaoTexto over
            // that same list maps a typed number back to its name.
            for (int i = 0; i < conexoes.Count; i++) sb.AppendLine((i + 1) + ". " + conexoes[i]);
            sb.AppendLine();
            sb.Append("Digite *cancelar* para sair.");
            return sb.ToString();
        }

        /// <summary>A 1-based option number or the option's text (case ignored); null when neither.</summary>
        private static string ObterOpcaoTexto(string resposta, List<string> opcoes)
        {
            resposta = (resposta ?? "").Trim();
            // With three options, "2" gives the second one, while "0" or "4" fail the range check
            // and only match an option whose text is that number.
            if (int.TryParse(resposta, out var i) && i > 0 && i <= opcoes.Count) return opcoes[i - 1];
            return opcoes.FirstOrDefault(x => x.Equals(resposta, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The read-only check of the Agentes screen; "" when the query may run.</summary>
        private string ValidarQueryFonteWhats(string query) => new MyBI_AIController(null).ValidarQueryFonteAgente(query);

        /// <summary>
        /// Lists the fields numbered from 1 under the title; with <paramref name="permitirPular"/>
        /// the number after the last field means "do not use" (as ObterCampoEscolhido reads it).
        /// </summary>
        private static string MontarPerguntaCampo(string titulo, List<string> campos, bool permitirPular, Dictionary<string, string> amigaveis = null)
        {
            var sb = new StringBuilder(titulo + "\n\n");
            for (int i = 0; i < campos.Count; i++) sb.AppendLine((i + 1) + ". " + RotuloCampo(amigaveis, campos[i]));
            // With three fields, "4. Não usar" is the extra choice.
            if (permitirPular) sb.AppendLine((campos.Count + 1) + ". Não usar");
            sb.AppendLine();
            sb.Append(permitirPular ? "Digite o número, o nome do campo ou *pular*." : "Digite o número ou o nome do campo.");
            return sb.ToString();
        }

        /// <summary>The field's friendly label when the source has one, else its name.</summary>
        private static string RotuloCampo(Dictionary<string, string> amigaveis, string campo)
        {
            var rotulo = ObterAmigavelCampo(amigaveis, campo);
            // A blank or whitespace label falls back to the column name.
            return string.IsNullOrWhiteSpace(rotulo) ? campo ?? "" : rotulo;
        }

        private static string ObterAmigavelCampo(Dictionary<string, string> amigaveis, string campo) =>
            amigaveis != null && campo != null && amigaveis.TryGetValue(campo, out var rotulo) ? rotulo?.Trim() ?? "" : "";

        /// <summary>The name reduced to letters and digits, accents dropped ("Data_Emissão" → "dataemissao").</summary>
        private static string NomeLogico(string nome) => NormalizarTexto(nome).Replace(" ", "");

        /// <summary>An operation given by the AI in the codes the agents use (sum when unknown).</summary>
        private static string NormalizarOperacao(string operacao)
        {
            // The text goes through NormalizarTexto before matching, so every unmatched word,
            // empty text included, ends up as "sum".
            switch (NormalizarTexto(operacao))
            {
                case "avg": case "media": case "average": return "avg";
                case "max": case "maximo": return "max";
                case "min": case "minimo": return "min";
                case "count": case "contagem": case "contar": return "count";
                case "count distinct": case "distinct": case "contagem distinta": return "count_distinct";
                case "last": case "ultimo": case "ultimo valor": return "last";
                default: return "sum";
            }
        }

        /// <summary>A field named by the AI, resolved to the source's column (null when omitted).</summary>
        private string CampoInterpretado(JObject delta, string propriedade, CriacaoAgenteWhatsEstado estado)
        {
            // A context is built on every call around this controller and the wizard state, so the
            // AI's field name is resolved with the same rules the creation flow applies.
            var contexto = new AtualizacaoCriacaoContexto { estado = estado, controller = this };
            var d = new DeltaContexto { delta = delta };
            return contexto.LerCampoDelta(propriedade, ref d);
        }

        /// <summary>Applies a value the AI gave; an omitted or null property keeps the current one.</summary>
        private static void AplicarValorInterpretado(JObject delta, string propriedade, Action<string> aplicar)
        {
            var valor = delta[propriedade];
            // An absent key or a JSON null changes nothing, but an empty or blank string still
            // reaches the setter, trimmed to "".
            if (valor == null || valor.Type == JTokenType.Null) return;
            aplicar(valor.ToString().Trim());
        }

        /// <summary>
        /// Reuses the filter conversion of the creation context so filters given by the AI are
        /// built the same way as during creation.
        /// </summary>
        private FiltroConsultaEstado ConverterFiltroInterpretado(JObject filtro, CriacaoAgenteWhatsEstado estado) =>
            new AtualizacaoCriacaoContexto { estado = estado, controller = this }.CriarFiltro(filtro);
    }
}

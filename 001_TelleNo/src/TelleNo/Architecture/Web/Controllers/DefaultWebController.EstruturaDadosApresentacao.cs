/*
 * Saves a rebuilt DevExpress dashboard to its XML file and prepares the data and SQL checks behind
 * an AI-generated presentation. Saving writes a temporary file, adds the custom items to it and
 * reloads it to check it. The file on disk is then replaced under a shared lock, but only if it
 * still holds the bytes the caller read before generating. The presentation helpers turn request
 * values into JSON tokens and describe the merged source rows as one SQLite table named dados,
 * with a type and sample values for each column. Other helpers cache text extracted from a model
 * PDF, check an AI query plan, and ask the AI to rewrite a failing query. The rewritten query goes
 * through the same plan check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DevExpress.DashboardCommon;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Returns an empty string on success and a Portuguese message otherwise. Failures inside
        /// the try become messages instead of exceptions. originalEsperado must hold the file's
        /// bytes as read before generation began, because they are compared again just before the
        /// replace.
        /// </summary>
        string SalvarDashboardSeguro(Dashboard dashboard, string path, List<CustomItemXmlIA> customItems, byte[] originalEsperado)
        {
            if (dashboard == null)
                return "Dashboard nulo.";

            if (string.IsNullOrWhiteSpace(path))
                return "Caminho do XML vazio.";

            if (originalEsperado == null || originalEsperado.Length == 0)
                return "O XML original está vazio ou indisponível. Restaure um backup antes de gerar novamente.";

            // Resolving the full path first means the directory check and the sibling temp and
            // backup names all refer to the same absolute folder.
            path = Path.GetFullPath(path);

            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                return "Diretório do dashboard não encontrado.";

            // The GUID token keeps concurrent saves from colliding on temp or backup names. The
            // backup name also carries a UTC timestamp formatted as year, month, day, hour, minute
            // and second.
            string token = Guid.NewGuid().ToString("N");
            string novoTemp = path + ".tmp_ia_" + token;
            string backup = path + ".bak_ia_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "_" + token;

            try
            {
                // FileShare.None keeps other handles out while the XML is written. Flush(true)
                // pushes the data to disk before the injection step reopens the file.
                using (FileStream fs = new FileStream(novoTemp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    dashboard.SaveToXml(fs);
                    fs.Flush(true);
                }

                // The injection step edits the temp file in place and returns a non-empty string
                // on error. That error is rethrown so the catch and finally blocks handle it like
                // any other failure.
                string injetarErro = InjetarCustomItemsNoXml(novoTemp, customItems);
                if (!String.IsNullOrWhiteSpace(injetarErro))
                {
                    throw new InvalidOperationException(injetarErro);
                }

                if (new FileInfo(novoTemp).Length == 0)
                    throw new InvalidOperationException("A geração produziu um XML vazio.");

                // Reloading into a separate Dashboard proves the file parses and still holds every
                // component. For example, 5 in-memory items plus 2 custom items require exactly 7
                // loaded items, and a null customItems list counts as 0.
                using (var validacao = new Dashboard())
                {
                    validacao.LoadFromXml(novoTemp);
                    int esperado = dashboard.Items.Count + (customItems?.Count ?? 0);
                    if (validacao.Items.Count != esperado)
                    {
                        throw new InvalidOperationException("O XML gerado não contém todos os componentes.");
                    }

                    if (validacao.DataSources.Count != dashboard.DataSources.Count)
                    {
                        throw new InvalidOperationException("O XML gerado não preservou as fontes de dados.");
                    }
                }

                // The comparison and the replace happen together under the shared lock. This stops
                // two saves from both passing the check against the same original bytes.
                lock (NovoDashboardXmlCommitLock)
                {
                    // If the target is gone or its bytes differ from originalEsperado, the file
                    // changed during generation. Nothing is replaced, and the finally block
                    // removes the temp file.
                    if (!System.IO.File.Exists(path) ||
                        !System.IO.File.ReadAllBytes(path).SequenceEqual(originalEsperado))
                    {
                        return "O dashboard foi alterado durante a geração. Nada foi substituído. Reabra-o antes de tentar novamente.";
                    }

                    // File.Replace moves the new XML into place and keeps the previous file as the
                    // backup. After this the temp file no longer exists, so the finally block has
                    // nothing to delete.
                    System.IO.File.Replace(novoTemp, path, backup, true);
                }

                return "";
            }
            catch (Exception ex)
            {
                // Logging sits in its own try and needs an HttpContext, so a logging failure
                // cannot hide the message returned below.
                try { if (HttpContext != null) grava_log("SalvarDashboardSeguro EX", ex.ToString(), "", 1); } catch { }
                return "Não foi possível salvar o novo dashboard. O XML original foi preservado. " + ex.Message;
            }
            finally
            {
                // This runs on every exit, including the early return from the concurrency check,
                // so no temp file is left behind. Errors while deleting are ignored.
                try
                {
                    if (System.IO.File.Exists(novoTemp))
                        System.IO.File.Delete(novoTemp);
                }
                catch { }
            }
        }
        /// <summary>
        /// Null strings become "", Resultado and Indicadores default to empty arrays, and tp
        /// defaults to "apresentacao". A null request yields an empty object.
        /// </summary>
        private JObject PrepararPayloadDadosApresentacao(GerarSaudeIARequest entrada)
        {
            if (entrada == null)
            {
                return new JObject();
            }

            return new JObject
            {
                ["Pergunta"] = entrada.Pergunta ?? "",
                ["Prompt"] = entrada.Prompt ?? "",
                ["Resultado"] = ConverterParaJTokenApresentacao(entrada.Resultado, new JArray()),
                ["Indicadores"] = ConverterParaJTokenApresentacao(entrada.Indicadores, new JArray()),
                ["historico"] = entrada.historico ?? "",
                ["arquivopdf"] = entrada.arquivopdf ?? "",
                ["tp"] = entrada.tp ?? "apresentacao"
            };
        }

        /// <summary>
        /// Handles values bound by either JSON library. Newtonsoft tokens are deep-cloned so the
        /// payload shares no nodes with the input. System.Text.Json elements are reparsed from
        /// their raw text, and their null or undefined kinds fall back to valorPadrao. Any other
        /// value is serialized with FromObject.
        /// </summary>
        private JToken ConverterParaJTokenApresentacao(object valor, JToken valorPadrao)
        {
            if (valor == null)
            {
                return valorPadrao;
            }

            if (valor is JToken jToken)
            {
                return jToken.DeepClone();
            }

            if (valor is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == JsonValueKind.Null ||
                    jsonElement.ValueKind == JsonValueKind.Undefined)
                {
                    return valorPadrao;
                }

                return JToken.Parse(jsonElement.GetRawText());
            }

            return JToken.FromObject(valor);
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b". A
        /// null name gives "".
        /// </summary>
        private string EscaparIdentificadorSqlite(string nome)
        {
            return "\"" + (nome ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Only boxed built-in numeric types count; a string such as "12" does not.
        /// </summary>
        private bool ValorNumericoApresentacao(object valor)
        {
            return valor is byte || valor is sbyte ||
                valor is short || valor is ushort ||
                valor is int || valor is uint ||
                valor is long || valor is ulong ||
                valor is float || valor is double || valor is decimal;
        }

        /// <summary>
        /// Null and DBNull values are ignored, and an empty remainder gives TEXT. All numeric
        /// values give REAL even when every value is an integer, and all booleans give INTEGER. Any
        /// mix gives TEXT, so {1, 2.5} is REAL while {1, "x"} is TEXT.
        /// </summary>
        private string TipoSqliteApresentacao(IEnumerable<object> valores)
        {
            var testados = valores
                .Where(v => v != null && v != DBNull.Value)
                .ToList();

            if (testados.Count == 0)
            {
                return "TEXT";
            }

            if (testados.All(ValorNumericoApresentacao))
            {
                return "REAL";
            }

            if (testados.All(v => v is bool))
            {
                return "INTEGER";
            }

            return "TEXT";
        }

        /// <summary>
        /// Matches the column types chosen above: booleans become 1 or 0, numbers become invariant
        /// doubles, DateTime becomes the round-trip "O" string, and anything else becomes its
        /// ToString text.
        /// </summary>
        private object ValorParametroSqliteApresentacao(object valor)
        {
            if (valor == null || valor == DBNull.Value)
            {
                return DBNull.Value;
            }

            if (valor is bool logico)
            {
                return logico ? 1 : 0;
            }

            if (ValorNumericoApresentacao(valor))
            {
                return Convert.ToDouble(valor, CultureInfo.InvariantCulture);
            }

            if (valor is DateTime dataHora)
            {
                return dataHora.ToString("O", CultureInfo.InvariantCulture);
            }

            return valor.ToString() ?? "";
        }

        /// <summary>
        /// Builds one table description from the rows of every source table. Column names are
        /// merged case-insensitively, keeping the first spelling seen.
        /// </summary>
        private JObject CriarEstruturaDadosApresentacao(Dictionary<string, List<Dictionary<string, object>>> tabelas)
        {
            var todasLinhas = tabelas.Values.SelectMany(linhas => linhas).ToList();

            var nomesColunas = todasLinhas
                .SelectMany(linha => linha.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var colunas = new JArray();
            foreach (var coluna in nomesColunas)
            {
                var valores = todasLinhas
                    .Select(linha => linha.TryGetValue(coluna, out var valor) ? valor : null)
                    .Where(valor => valor != null && valor != DBNull.Value)
                    .ToList();

                var amostras = new JArray();
                // Keeps up to three distinct sample strings per column, compared
                // case-insensitively with the first occurrence kept, and cuts each to 120
                // characters.
                foreach (var amostra in valores
                    .Select(v => v?.ToString() ?? "")
                    .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Take(3))
                {
                    amostras.Add(amostra.Length > 120 ? amostra.Substring(0, 120) : amostra);
                }

                colunas.Add(new JObject
                {
                    ["nome"] = coluna,
                    ["identificador_sql"] = EscaparIdentificadorSqlite(coluna),
                    ["tipo"] = TipoSqliteApresentacao(valores),
                    ["amostras"] = amostras
                });
            }

            // total_linhas is the sum of the row counts of all sources, and origens lists each
            // source name with its own count.
            return new JObject
            {
                ["tabela_sql"] = "dados",
                ["coluna_origem"] = "__TabelaOrigem",
                ["total_linhas"] = tabelas.Sum(x => x.Value.Count),
                ["origens"] = new JArray(tabelas.Select(x => new JObject
                {
                    ["nome"] = x.Key,
                    ["linhas"] = x.Value.Count
                })),
                ["colunas"] = colunas
            };
        }

        /// <summary>
        /// The dashboard id comes from the argument, then the context, then the session, and is
        /// sanitized before it is used in file names. Returns "" when there is no id or no model
        /// PDF.
        /// </summary>
        private async Task<string> ObterEstruturaModeloVisualApresentacao(string dashboardIdInformado)
        {
            string dashboardId = dashboardIdInformado;
            if (string.IsNullOrWhiteSpace(dashboardId))
            {
                dashboardId = ContextManager.GetValue("dashboardid") ?? Session("dashboardid");
            }

            if (string.IsNullOrWhiteSpace(dashboardId))
            {
                return "";
            }

            dashboardId = SanitizarParteNomeArquivo(dashboardId);
            string pastaPrompts = Path.Combine(mpathr(), Session("lempresa"), "intranet", Session("modulo"), "prompts");

            string caminhoPdf = Path.Combine(pastaPrompts, dashboardId + "_apresentacao_modelo.pdf");
            if (!System.IO.File.Exists(caminhoPdf))
            {
                return "";
            }

            // The cached text is reused only when it is at least as new as the PDF, so replacing
            // the PDF forces a new extraction.
            var caminhoCache = Path.Combine(pastaPrompts, dashboardId + "_apresentacao_modelo_estrutura.txt");
            if (System.IO.File.Exists(caminhoCache) &&
                System.IO.File.GetLastWriteTimeUtc(caminhoCache) >= System.IO.File.GetLastWriteTimeUtc(caminhoPdf))
            {
                return await System.IO.File.ReadAllTextAsync(caminhoCache, Encoding.UTF8);
            }

            string estrutura = await ExtrairTextoPdfComFallbackAsync(caminhoPdf);
            // Collapses runs of spaces and tabs to one space and three or more line breaks to one
            // blank line. The text is then trimmed and cut to 30000 characters.
            estrutura = Regex.Replace(estrutura ?? "", @"[ \t]+", " ");
            estrutura = Regex.Replace(estrutura, @"(\r?\n){3,}", "\n\n").Trim();
            if (estrutura.Length > 30000)
            {
                estrutura = estrutura.Substring(0, 30000);
            }

            // Empty text is not cached, so the next call tries extracting again. The cache is
            // written as UTF-8 with a byte order mark.
            if (!string.IsNullOrWhiteSpace(estrutura))
            {
                Directory.CreateDirectory(pastaPrompts);
                await System.IO.File.WriteAllTextAsync(caminhoCache, estrutura, new UTF8Encoding(true));
            }

            return estrutura;
        }

        /// <summary>
        /// Throws on the first invalid query. Otherwise it normalizes each query in place, so the
        /// caller's plano is modified.
        /// </summary>
        private void ValidarPlanoAnaliseApresentacao(JObject plano)
        {
            // A plan must hold between 1 and 12 queries.
            if (plano["consultas"] is not JArray consultas || consultas.Count == 0 || consultas.Count > 12)
            {
                throw new InvalidOperationException("A IA não retornou um plano analítico válido.");
            }

            var proibidas = new Regex(@"\b(insert|update|delete|drop|alter|attach|detach|pragma|vacuum|create|replace|reindex|analyze|load_extension|recursive|randomblob|zeroblob)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            for (int i = 0; i < consultas.Count; i++)
            {
                if (consultas[i] is not JObject consulta)
                {
                    throw new InvalidOperationException("Consulta analítica inválida.");
                }

                string sql = consulta["sql"]?.ToString().Trim() ?? "";
                // Backslash-escaped quotes are unescaped and one trailing semicolon is dropped
                // before the checks. So "SELECT * FROM dados;" passes, while a second statement
                // still leaves a ';' and is rejected.
                sql = sql.Replace("\\\"", "\"").Replace("\\'", "'");
                if (sql.EndsWith(";", StringComparison.Ordinal))
                {
                    sql = sql[..^1].TrimEnd();
                }

                bool somenteLeitura = Regex.IsMatch(sql, @"^\s*select\b", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(sql, @"^\s*with\b", RegexOptions.IgnoreCase);

                if (!somenteLeitura || sql.Length > 5000 || sql.Contains(';') ||
                    sql.Contains("--") || sql.Contains("/*") || proibidas.IsMatch(sql) ||
                    !Regex.IsMatch(sql, @"\bdados\b", RegexOptions.IgnoreCase))
                {
                    throw new InvalidOperationException("O plano analítico retornou uma consulta não permitida.");
                }

                // The cleaned SQL is written back. A missing id becomes consulta_ plus the 1-based
                // position, so the third query gets consulta_3. A missing objetivo copies the id,
                // and a non-boolean listar_todos becomes false.
                consulta["sql"] = sql;
                if (string.IsNullOrWhiteSpace(consulta["id"]?.ToString()))
                {
                    consulta["id"] = "consulta_" + (i + 1);
                }

                if (string.IsNullOrWhiteSpace(consulta["objetivo"]?.ToString()))
                {
                    consulta["objetivo"] = consulta["id"];
                }

                if (consulta["listar_todos"] == null || consulta["listar_todos"].Type != JTokenType.Boolean)
                {
                    consulta["listar_todos"] = false;
                }
            }
        }

        /// <summary>
        /// Sends the failing query, the SQLite error and the column list to the AI. The reply is
        /// wrapped as a one-query plan and passed through the same validator, so this returns
        /// checked SQL or throws.
        /// </summary>
        private async Task<string> CorrigirConsultaPlanoAnaliseApresentacao(
            JObject consulta,
            IReadOnlyList<string> colunas,
            IReadOnlyDictionary<string, string> tipos,
            string erroSqlite)
        {
            var instrucao =
@"Você corrige uma única consulta SELECT para Microsoft.Data.Sqlite.
Receberá a consulta original, o erro real do SQLite e a estrutura da tabela dados.
Retorne SOMENTE JSON válido no formato {""sql"":""SELECT ... FROM dados""}.

Regras obrigatórias:
- preserve o objetivo da consulta;
- use exclusivamente SELECT ou WITH e somente a tabela dados;
- use exatamente os nomes de colunas fornecidos, entre aspas duplas;
- use apenas sintaxe e funções nativas do SQLite;
- não use parâmetros, PRAGMA, ATTACH, comentários ou múltiplas instruções;
- não invente colunas nem valores;
- mantenha a consulta compacta e determinística.";

            // Columns missing from tipos are described to the AI as TEXT.
            var payload = new JObject
            {
                ["tabela"] = "dados",
                ["colunas"] = new JArray(colunas.Select(coluna => new JObject
                {
                    ["nome"] = coluna,
                    ["tipo_sqlite"] = tipos.TryGetValue(coluna, out var tipo) ? tipo : "TEXT"
                })),
                ["id"] = consulta["id"],
                ["objetivo"] = consulta["objetivo"],
                ["sql_original"] = consulta["sql"],
                ["erro_sqlite"] = erroSqlite ?? ""
            };

            var resultado = await AcessarIAConfigurada(
                instrucao,
                payload.ToString(Newtonsoft.Json.Formatting.None),
                null, null, false, true, false);

            // The reply message is extracted, narrowed to its JSON object and parsed. A missing
            // sql field becomes "", which then fails validation.
            string texto = ExtrairObjetoJsonRespostaIA(ExtrairMensagemRespostaIA(resultado));
            var corrigida = ConverterTextoParaJObject(texto);
            string sql = corrigida["sql"]?.ToString() ?? "";
            var plano = new JObject
            {
                ["consultas"] = new JArray(new JObject
                {
                    ["id"] = consulta["id"],
                    ["objetivo"] = consulta["objetivo"],
                    ["sql"] = sql,
                    ["listar_todos"] = consulta["listar_todos"]?.Value<bool>() ?? false
                })
            };

            ValidarPlanoAnaliseApresentacao(plano);
            return plano["consultas"][0]["sql"].ToString();
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus a combining mark. The marks and
        /// every non-alphanumeric character are dropped and the rest is lowercased, so "Região Sul"
        /// becomes "regiaosul".
        /// </summary>
        private string NormalizarTextoEstruturaApresentacao(string valor)
        {
            string normalizado = (valor ?? "").Normalize(NormalizationForm.FormD);
            var texto = new StringBuilder();
            foreach (char caractere in normalizado)
            {
                var categoria = CharUnicodeInfo.GetUnicodeCategory(caractere);
                if (categoria != UnicodeCategory.NonSpacingMark && Char.IsLetterOrDigit(caractere))
                {
                    texto.Append(Char.ToLowerInvariant(caractere));
                }
            }
            return texto.ToString();
        }
    }
}

/*
 * Answers an analysis plan's SQL queries against rows held in memory. The rows of every named
 * table are loaded into one in-memory SQLite table, dados, with a __TabelaOrigem column that
 * records each row's table key. The connection is then switched to read-only, and each entry of
 * the plan's "consultas" array is run in order. A query that fails is rewritten once by
 * CorrigirConsultaPlanoAnaliseApresentacao and run again. The method returns the plan, including
 * any rewritten SQL, together with one result object per query.
 */
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.UI;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using DevExpress.Utils;
using GoogleApi;
using Hangfire;
using iText.Html2pdf;
using iText.Kernel.Pdf;
using iText.Layout;
using Microsoft.AspNetCore.Cors;
using ExcelDataReader;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Threading;
using System.Threading.Tasks;
using System.Data.SQLite;
using System.DirectoryServices.ActiveDirectory;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Policy;
using System.Security.Cryptography;
using SixLabors.ImageSharp;
using UglyToad.PdfPig.Images;
using UglyToad.PdfPig.Logging;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Serialization;
using DevExpress.DataAccess.ConnectionParameters;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using System.Net.Http;
using System.Security.Principal;
using DevExpress.Xpo;
using iText.Kernel.Font;
using iText.IO.Font.Constants;
using iText.Layout.Properties;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Antiforgery;
using static System.Net.WebRequestMethods;
using Microsoft.AspNetCore.Http.Features;
using System.Runtime.Remoting;
using DevExpress.Xpo.DB;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using IWebHostEnvironment = Microsoft.AspNetCore.Hosting.IWebHostEnvironment;
using System.Runtime.Loader;
using System.Security.Cryptography.X509Certificates;
using DevExpress.Xpo.Logger;
using ExcelDataReader.Log;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.PTG;
using System.Runtime.InteropServices;
using iText.Layout.Element;
using System.Text.Encodings.Web;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// The plan must contain a "consultas" array. The database lives only as long as this call,
        /// so loading the rows and running every query all happen on the one connection opened
        /// below.
        /// </summary>
        public virtual async Task<JObject> ExecutarSqlPlanoAnaliticoApresentacao(JObject plano, Dictionary<string, List<Dictionary<string, object?>>> tabelas)
        {
            var linhas = tabelas.Values.SelectMany(linhas => linhas);

            // Column names are merged case-insensitively, and Distinct keeps the first spelling it
            // meets: "Valor" in one table and "valor" in another become a single column named
            // "Valor".
            var colunas = linhas.SelectMany(linha => linha.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Types are inferred once per column, and each inference walks every row of every
            // table again, so the cost grows with columns times rows.
            var tipos = colunas.ToDictionary(coluna => coluna, coluna => InferirTipoSqliteApresentacao(tabelas, coluna), StringComparer.OrdinalIgnoreCase);

            await using var base_memoria = new SqliteConnection("Data Source=:memory:");

            await base_memoria.OpenAsync();

            await using (var comando = base_memoria.CreateCommand())
            {
                // The origin column always comes first, ahead of the data columns, so its
                // parameter is $p0.
                var definicao_colunas = new List<string>
                {
                    $"{EscaparIdentificadorSqlite("__TabelaOrigem")} TEXT"
                };

                definicao_colunas.AddRange(colunas.Select(coluna => $"{EscaparIdentificadorSqlite(coluna)} {TipoColunaSqliteApresentacao(tipos, coluna)}"));

                comando.CommandText = $"CREATE TABLE dados ({string.Join(",", definicao_colunas)})";

                await comando.ExecuteNonQueryAsync();
            }

            var nomes_colunas = new List<string> { "__TabelaOrigem" };

            nomes_colunas.AddRange(colunas);

            // Parameters are bound by position. For columns ["Cliente","Valor"] the values become
            // ($p0,$p1,$p2): $p0 is the table key and $p{i+1} is colunas[i].
            var sql_insert =
                "INSERT INTO dados (" +
                string.Join(",", nomes_colunas.Select(EscaparIdentificadorSqlite)) +
                ") VALUES (" +
                string.Join(",", nomes_colunas.Select((_, i) => $"$p{i}")) +
                ")";

            // All inserts share one transaction and are committed only after the last row. If an
            // insert throws, the transaction is disposed without a commit and nothing stays
            // loaded.
            await using (var transacao = await base_memoria.BeginTransactionAsync())
            {
                foreach (var tabela in tabelas)
                {
                    foreach (var linha in tabela.Value)
                    {
                        await using var comando = base_memoria.CreateCommand();

                        // BeginTransactionAsync returns a DbTransaction, and Microsoft.Data.Sqlite
                        // requires each command to carry the active SqliteTransaction explicitly.
                        comando.Transaction = (SqliteTransaction)transacao;

                        comando.CommandText = sql_insert;

                        comando.Parameters.AddWithValue("$p0", tabela.Key);

                        for (var i = 0; i < colunas.Count; i++)
                        {
                            // A column that a row lacks leaves valor null, and the null is still
                            // passed to ValorParametroSqliteApresentacao, so every parameter is
                            // bound.
                            linha.TryGetValue(colunas[i], out var valor);

                            comando.Parameters.AddWithValue($"$p{i + 1}", ValorParametroSqliteApresentacao(valor));
                        }

                        await comando.ExecuteNonQueryAsync();
                    }
                }

                await transacao.CommitAsync();
            }

            await using (var comando = base_memoria.CreateCommand())
            {
                // The load is committed by this point, and from here on the connection rejects
                // writes, so the plan's SQL can only read dados.
                comando.CommandText = "PRAGMA query_only=ON";

                await comando.ExecuteNonQueryAsync();
            }

            var resultados = new JArray();

            // Only object entries of "consultas" are run, and any other token in the array is
            // skipped.
            foreach (var consulta in ((JArray)plano["consultas"]).OfType<JObject>())
            {
                var sql_consulta = consulta["sql"].ToString();

                // There are at most two attempts: the plan's own SQL first, then one corrected
                // version.
                for (var tentativa = 1; tentativa <= 2; tentativa++)
                {
                    try
                    {
                        await using var comando = base_memoria.CreateCommand();

                        comando.CommandText = sql_consulta;

                        comando.CommandTimeout = 30;

                        // This token is passed to ExecuteReaderAsync; CommandTimeout is set to the
                        // same 30 seconds.
                        using var cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                        await using var reader = await comando.ExecuteReaderAsync(cancelamento.Token);

                        var registros = new JArray();

                        var truncado = false;

                        // Results are capped at 200 rows unless the query sets "listar_todos" to
                        // true.
                        var limite = consulta["listar_todos"]?.Value<bool>() == true ? int.MaxValue : 200;

                        var quantidade = 0;

                        while (await reader.ReadAsync())
                        {
                            // The cap is tested only after a further row has been read, so
                            // truncado is set only when row 201 exists. A result of exactly 200
                            // rows comes back complete with truncado false.
                            if (quantidade >= limite)
                            {
                                truncado = true;
                                break;
                            }

                            var registro = new JObject();

                            for (var campo = 0; campo < reader.FieldCount; campo++)
                            {
                                // DBNull becomes a JSON null. If two result columns share a name,
                                // the later value overwrites the earlier one in the JObject.
                                var valor = reader.IsDBNull(campo) ? null : reader.GetValue(campo);

                                registro[reader.GetName(campo)] = valor == null ? JValue.CreateNull() : JToken.FromObject(valor);
                            }

                            registros.Add(registro);

                            quantidade++;
                        }

                        // Rows are added to resultados only after the reader finishes, so a
                        // failure part-way through a read leaves no entry for that query.
                        resultados.Add(new JObject
                        {
                            ["id"] = consulta["id"],
                            ["objetivo"] = consulta["objetivo"],
                            ["linhas"] = registros,
                            ["truncado"] = truncado,
                            ["listar_todos"] = consulta["listar_todos"]?.Value<bool>() ?? false
                        });

                        // Leaves the attempt loop after a success, so the corrected SQL is not run
                        // again.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Every failure is logged with its attempt number, including a failure of
                        // the corrected query.
                        grava_log("Erro consulta apresentação",
                            new JObject
                            {
                                ["evento"] = "erro_consulta_plano_apresentacao",
                                ["id"] = consulta["id"],
                                ["tentativa"] = tentativa,
                                ["sql"] = sql_consulta,
                                ["erro"] = ex.Message
                            }.ToString(Newtonsoft.Json.Formatting.None), "", 0);

                        // Se a consulta corrigida também falhar, a execução para com erro,
                        // sem produzir uma coleção parcial.
                        if (tentativa == 1)
                        {
                            var sql_original = sql_consulta;

                            // The correction receives the merged columns, their inferred types and
                            // the SQLite error text.
                            sql_consulta = await CorrigirConsultaPlanoAnaliseApresentacao(consulta, colunas, tipos, ex.Message);

                            // The corrected SQL is written back into the plan, so the
                            // PLANO_ANALITICO that is returned shows the SQL that actually ran.
                            consulta["sql"] = sql_consulta;

                            grava_log("Correção consulta apresentação",
                                new JObject
                                {
                                    ["evento"] = "consulta_plano_corrigida",
                                    ["id"] = consulta["id"],
                                    ["sql_original"] = sql_original,
                                    ["sql_corrigido"] = sql_consulta
                                }.ToString(Newtonsoft.Json.Formatting.None), "", 0);

                            continue;
                        }

                        // The original exception is kept as the inner exception.
                        throw new InvalidOperationException(
                            $"A consulta analítica '{consulta["id"]}' não pôde ser executada; a apresentação não será gerada parcialmente.", ex);
                    }
                }
            }

            // linhas_processadas counts the input rows of all tables. When this point is reached,
            // consultas_executadas equals the number of object entries in "consultas".
            grava_log("Execução plano apresentação",
                new JObject
                {
                    ["evento"] = "execucao_plano_apresentacao",
                    ["linhas_processadas"] = tabelas.Sum(x => x.Value.Count),
                    ["consultas_executadas"] = resultados.Count
                }.ToString(Newtonsoft.Json.Formatting.None), "", 0);

            // The results keep the plan's query order, one entry per query.
            return new JObject
            {
                ["PLANO_ANALITICO"] = plano,
                ["RESULTADOS_ANALITICOS"] = resultados
            };
        }
    
        /// <summary>The SQLite type of a column over every table's rows (TipoSqliteApresentacao).</summary>
        private string InferirTipoSqliteApresentacao(Dictionary<string, List<Dictionary<string, object?>>> tabelas, string coluna)
        {
            // Each row contributes the value of its first key that matches case-insensitively. A
            // row without that column yields the default pair, whose Value is null.
            return TipoSqliteApresentacao(tabelas.Values.SelectMany(linhas => linhas)
                .Select(linha => linha.FirstOrDefault(par => string.Equals(par.Key, coluna, StringComparison.OrdinalIgnoreCase)).Value));
        }

        private static string TipoColunaSqliteApresentacao(Dictionary<string, string> tipos, string coluna)
        {
            // A column missing from the type map defaults to TEXT.
            return tipos.TryGetValue(coluna, out var tipo) ? tipo : "TEXT";
        }
}

}

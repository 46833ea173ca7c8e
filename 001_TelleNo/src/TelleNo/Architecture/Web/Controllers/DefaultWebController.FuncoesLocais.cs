/*
 * Helpers for the controller that read nullable numbers from data rows, run parameterized SQLite
 * commands, prepare text and keys, build Open XML Word content, and read headers or numbers from
 * REST and HTTP responses. The context structs hand each helper the connection, transaction,
 * document body, format lines or response it works on, always passed by ref. ExecutarComando needs
 * the connection and transaction in its contexts set before it is called. AdicionarTitulo and
 * AdicionarTabela append to the same body, so the document follows the order of the calls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.DirectoryServices;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using TelleNo.Architecture.Web.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Newtonsoft.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        // Closure structs of the local functions below: the fields each one reads.
        private struct ContextoConexao { public SQLiteConnection conexao; }
        private struct ContextoTransacao { public SQLiteTransaction transacao; }
        private struct ContextoDocumento { public Body corpo; }
        private struct ContextoFormatacao { public string[] vformatGeral; }
        private struct ContextoRespostaRest { public RestSharp.RestResponse response; public string erroLog; }
        private struct ContextoRespostaHttp { public HttpResponseMessage response; public string mensagemErroFinal; }
        private struct ContextoExclusaoAba { public string projeto; public StringComparison comparacao; public List<(string, string)> arquivos; }

        /// <summary>
        /// Returns null both when the row's table has no such column and when the cell holds
        /// DBNull. Otherwise the value is converted with the invariant culture, so a stored string
        /// "3.5" reads as 3.5 whatever the server culture is.
        /// </summary>
        internal static double? ObterDouble(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDouble(row[coluna], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds each name/value pair as a command parameter, with null values sent as DBNull, and
        /// enlists the command in the context's transaction so it commits or rolls back with it. An
        /// empty parameter array runs the SQL with no parameters, and the affected-row count is
        /// discarded.
        /// </summary>
        private static void ExecutarComando(String sql, (string Nome, object Valor)[] parametros, ref ContextoConexao conexaoEscopo, ref ContextoTransacao transacaoEscopo)
        {
            using (SQLiteCommand cmd = conexaoEscopo.conexao.CreateCommand())
            {
                cmd.Transaction = transacaoEscopo.transacao;
                cmd.CommandText = sql;
                foreach ((string Nome, object Valor) p in parametros)
                {
                    cmd.Parameters.AddWithValue(p.Nome, p.Valor ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns object so that a missing value stays null, which ExecutarComando then binds as
        /// DBNull. Midpoints round away from zero: 0.125 with multiplier 1 gives 0.13, where
        /// banker's rounding would give 0.12.
        /// </summary>
        internal static object Arredondar(double? valor, double multiplicador)
        {
            if (!valor.HasValue)
            {
                return null;
            }

            return Math.Round(valor.Value * multiplicador, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Turns null into an empty string and doubles each single quote, so O'Brien becomes
        /// O''Brien.
        /// </summary>
        internal static string EscaparAspas(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Does the same as EscaparAspas: null becomes empty and each single quote is doubled.
        /// </summary>
        internal static string EscaparTexto(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Trims, cuts to the limit, then trims again, so the result can be shorter than the limit.
        /// For example, "  abc def " with limit 4 becomes "abc def", then "abc ", then "abc". A
        /// null token gives "".
        /// </summary>
        internal static string LimitarTexto(JToken token, int limite)
        {
            string texto = (token?.ToString() ?? "").Trim();
            return texto.Length <= limite ? texto : texto.Substring(0, limite).Trim();
        }

        /// <summary>
        /// Upper-cases the name (up to 500 chars) and the category (up to 300 chars) so matching
        /// ignores case, and joins them with the U+001F unit separator. The separator keeps name
        /// "AB" with category "C" apart from name "A" with category "BC".
        /// </summary>
        internal static string ChaveIndicador(JObject indicador)
        {
            return LimitarTexto(indicador?["name"], 500).ToUpperInvariant() + "\u001F" +
                   LimitarTexto(indicador?["category"], 300).ToUpperInvariant();
        }

        /// <summary>
        /// Colour is a hex RGB string and size is in half-points, so the default "20" is 10 pt.
        /// Preserved spacing keeps leading and trailing blanks in the text.
        /// </summary>
        internal static Run CriarRun(string texto, bool negrito = false, string cor = "26384B",
            string tamanho = "20")
        {
            RunProperties r = new RunProperties(
                new RunFonts { Ascii = "Aptos", HighAnsi = "Aptos" },
                new Color { Val = cor },
                new FontSize { Val = tamanho });
            if (negrito)
            {
                r.Append(new Bold());
            }

            return new Run(r, new DocumentFormat.OpenXml.Wordprocessing.Text(texto ?? "") { Space = SpaceProcessingModeValues.Preserve });
        }

        internal static Paragraph CriarParagrafo(string texto, bool negrito = false, string cor = "26384B",
            string tamanho = "20", string? depois = "100")
        {
            return new Paragraph(
                new ParagraphProperties(new SpacingBetweenLines
                {
                    After = depois, Line = "276", LineRule = LineSpacingRuleValues.Auto
                }),
                CriarRun(texto, negrito, cor, tamanho));
        }

        /// <summary>
        /// Appends a bold 14 pt heading with space before it and a single bottom rule, directly to
        /// the context body.
        /// </summary>
        private static void AdicionarTitulo(string titulo, ref ContextoDocumento documento)
        {
            documento.corpo.Append(new Paragraph(
                new ParagraphProperties(new SpacingBetweenLines { Before = "220", After = "100" }, new ParagraphBorders(
                    new BottomBorder
                        { Val = BorderValues.Single, Color = "2C7180", Size = 10u })),
                CriarRun(titulo, true, "173B57", "28")));
        }

        /// <summary>
        /// Header cells get white text; both branches use size 18, so every cell is 9 pt. Cells
        /// have fixed 90/100 twip margins and no paragraph spacing after.
        /// </summary>
        internal static TableCell CriarCelula(string texto, bool cabecalho = false, string? preenchimento = "FFFFFF")
        {
            return new TableCell(
                new TableCellProperties(new Shading
                {
                    Val = ShadingPatternValues.Clear, Fill = preenchimento
                }, new TableCellMargin(
                    new TopMargin { Width = "90", Type = TableWidthUnitValues.Dxa },
                    new BottomMargin { Width = "90", Type = TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin { Width = 100, Type = TableWidthValues.Dxa },
                    new TableCellRightMargin { Width = 100, Type = TableWidthValues.Dxa })),
                CriarParagrafo(texto, cabecalho, cabecalho ? "FFFFFF" : "26384B",
                    cabecalho ? "18" : "18", "0"));
        }

        /// <summary>
        /// Width 5000 in Pct units is in fiftieths of a percent, so the table spans the full page
        /// width.
        /// </summary>
        private static void AdicionarTabela(IEnumerable<IEnumerable<string>> linhas,
            [Optional, DefaultParameterValue(true)] bool primeiraCabecalho, ref ContextoDocumento documento)
        {
            Table t = new Table(new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Color = "D5E0E8", Size = 4u },
                    new LeftBorder { Val = BorderValues.Single, Color = "D5E0E8", Size = 4u },
                    new BottomBorder { Val = BorderValues.Single, Color = "D5E0E8", Size = 4u },
                    new RightBorder { Val = BorderValues.Single, Color = "D5E0E8", Size = 4u },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Color = "E7EDF2", Size = 4u },
                    new InsideVerticalBorder { Val = BorderValues.Single, Color = "E7EDF2", Size = 4u })));
            int n = 0;
            foreach (IEnumerable<string> l in linhas)
            {
                // The counter only advances when primeiraCabecalho is true, because &&
                // short-circuits. With a header row, that row takes n to 1 and is the header. The
                // first data row takes n to 2 (even), so it is shaded F4F8FA, and the next takes n
                // to 3 and is white.
                bool cabecalho = primeiraCabecalho && n++ == 0;
                TableRow r = new TableRow();
                foreach (string c in l)
                {
                    r.Append(CriarCelula(c, cabecalho,
                        cabecalho
                            ? "173B57"
                            : n % 2 == 0
                                ? "F4F8FA"
                                : "FFFFFF"));
                }

                t.Append(r);
            }

            documento.corpo.Append(t);
        }


        /// <summary>
        /// Returns whatever rreadv1 gives for the section and key, read from the vformatGeral lines
        /// held in the context, with chars passed through.
        /// </summary>
        private string LerConfiguracao(string iniFile, string section, string searchKey,
            [Optional, DefaultParameterValue("")] string chars, ref ContextoFormatacao configuracao)
        {
            return rreadv1(configuracao.vformatGeral, section, searchKey, chars);
        }

        /// <summary>
        /// Matches the header name ignoring case and takes the first match's value as text. It
        /// returns "" when the response has no headers or no header matches.
        /// </summary>
        private static String ObterCabecalho(string nome, ref ContextoRespostaRest resposta)
        {
            return resposta.response.Headers?
                       .FirstOrDefault(h =>
                           string.Equals(h.Name,
                               nome, StringComparison.OrdinalIgnoreCase))?.Value?.ToString() ??
                   "";
        }

        /// <summary>
        /// Returns null for a blank log, no match, or a number too big for long. The label is
        /// escaped so its characters match literally, and commas are dropped before parsing, so
        /// rotulo "remaining" on "Remaining: 1,250 calls" gives 1250.
        /// </summary>
        private static long? ExtrairNumeroDoLog(string rotulo, ref ContextoRespostaRest resposta)
        {
            if (string.IsNullOrWhiteSpace(resposta.erroLog))
            {
                return null;
            }

            Match m = Regex.Match(resposta.erroLog, @"\b" + Regex.Escape(rotulo) +
                                             @"\s*[:=]?\s*(?<valor>[0-9][0-9,]*)",
                RegexOptions.IgnoreCase);
            return m.Success &&
                   long.TryParse(m.Groups["valor"].Value.Replace(",", ""),
                       NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)
                ? v
                : null;
        }

        /// <summary>
        /// Looks in the response headers first and then in the content headers, where HttpClient
        /// keeps headers such as Content-Type. It takes the first value, or "" if neither
        /// collection has the name.
        /// </summary>
        private static string ObterCabecalhoHttp(string nome, ref ContextoRespostaHttp resposta)
        {
            return Convert.ToString(resposta.response.Headers.TryGetValues(nome, out IEnumerable<string> valores)
                                        ? valores.FirstOrDefault()
                                        : resposta.response.Content.Headers.TryGetValues(nome,
                                            out IEnumerable<string> valoresConteudo)
                                            ? valoresConteudo.FirstOrDefault()
                                            : null) ??
                   "";
        }

        /// <summary>
        /// Uses the same label, optional colon or equals sign, and comma-stripped number pattern as
        /// ExtrairNumeroDoLog, but reads the final error message of the HTTP context. It returns
        /// null when there is no match or the value overflows long.
        /// </summary>
        private static long? ExtrairNumeroDoErro(string rotulo, ref ContextoRespostaHttp resposta)
        {
            Match m = Regex.Match(resposta.mensagemErroFinal, @"\b" + Regex.Escape(rotulo) +
                                                       @"\s*[:=]?\s*(?<valor>[0-9][0-9,]*)",
                RegexOptions.IgnoreCase);
            return m.Success && long.TryParse(m.Groups["valor"].Value.Replace(",", ""),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long valor)
                ? valor
                : null;
        }
    }
}

/*
 * Turns numeric text from query rows and dashboard cells into decimals, formats it with pt-BR
 * patterns and substitutes it into #field# markers of notification messages. A field's format
 * comes first from its data source and then from the shared dictionary database. Weekday lists are
 * checked against the current day, and helpers render the first page of a PDF to PNG, wrap a PNG
 * into a one-page PDF and write streams to files. Custom_Export reads the exported dashboard item
 * into a header row plus data rows, compares values for each metasNotificacao entry and adds a row
 * to lista for each match. TentarDecimalAgente does the parsing for both the message formatting
 * and those comparisons.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.DashboardCommon.ViewerData;
using DevExpress.DashboardWeb;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using TelleNo.Architecture.Web.Controllers;
using Docnet.Core;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers;
public partial class NotificacoesMetasDashboardJob : BaseController
{
    /// <summary>
    /// Reads a decimal written in invariant or Brazilian style, and returns false with 0 for null,
    /// blank or unreadable text. When both separators occur, whichever comes last is the decimal
    /// mark, so "1.234,56" and "1,234.56" both become "1234.56". A lone comma is always decimal, so
    /// "1,234" parses as 1.234, not 1234, and a lone point is left to invariant parsing. Grouping
    /// is not accepted in the final parse, so "1.234.567" with no comma fails.
    /// </summary>
    private static bool TentarDecimalAgente(string texto, out decimal valor)
    {
        // Set before the early return so the out value is 0 on the blank-input path.
        valor = 0m;

        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // Trimming here matters because the parse below does not allow leading or trailing white
        // space.
        texto = texto.Trim();

        // Mantém leitura em formato de banco/JSON. Em valores formatados
        // brasileiros, separador milhar vira ponto e decimal vira vírgula.
        if (texto.Contains(",") && texto.Contains("."))
        {
            int ultimaVirgula = texto.LastIndexOf(',');
            int ultimoPonto = texto.LastIndexOf('.');

            if (ultimaVirgula > ultimoPonto)
            {
                texto = texto.Replace(".", "").Replace(",", ".");
            }
            else
            {
                texto = texto.Replace(",", "");
            }
        }
        else if (texto.Contains(","))
        {
            texto = texto.Replace(",", ".");
        }

        // Exponents are accepted, so "1e3" yields 1000; currency symbols are not, so "R$ 10"
        // fails.
        return decimal.TryParse(
            texto,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign |
                NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out valor);
    }

    /// <summary>
    /// Same substitution with no per-field formats, so every field goes in as its Convert.ToString
    /// text.
    /// </summary>
    private static string SubstituirCamposAgenteQuery(
        string mensagem,
        Dictionary<string, object> linha)
    {
        return SubstituirCamposAgenteQueryFormatados(
            mensagem,
            linha,
            null);
    }

    /// <summary>
    /// Replaces #key# markers in the message with the row's values, matching keys
    /// case-insensitively. Markers with no matching key stay in the text, and a null message yields
    /// an empty string.
    /// </summary>
    private static string SubstituirCamposAgenteQueryFormatados(
        string mensagem,
        Dictionary<string, object> linha,
        IReadOnlyDictionary<string, string> formatosCampos)
    {
        string resultado = mensagem ?? "";

        // Quando o valor formatado deve ser usado, o marcador
        // #ValorCalculado# é substituído antes dos demais placeholders.
        if (linha.TryGetValue("UsarValorFormatado", out object usarFormatado) &&
            Convert.ToBoolean(
                usarFormatado,
                CultureInfo.InvariantCulture) &&
            linha.TryGetValue("ValorFormatado", out object valorVisivel))
        {
            // Because this runs first, the loop below finds no #ValorCalculado# left, so a
            // ValorCalculado entry in the row cannot override the display text. Convert.ToBoolean
            // throws on text it cannot read as a boolean.
            resultado = resultado.Replace(
                "#ValorCalculado#",
                Convert.ToString(valorVisivel) ?? "",
                StringComparison.OrdinalIgnoreCase);
        }

        foreach (KeyValuePair<string, object> campo in linha)
        {
            // Null values become empty strings, so their marker is removed rather than left in
            // place.
            string texto = Convert.ToString(campo.Value) ?? "";

            // Aplica o formato configurado para o campo.
            if (formatosCampos != null &&
                formatosCampos.TryGetValue(campo.Key, out string formato) &&
                TentarDecimalAgente(texto, out decimal valorNumerico) &&
                TentarFormatarValorAgente(
                    valorNumerico,
                    formato,
                    out string valorFormatado))
            {
                // The formatted text is used only when a format is configured for the key, the
                // text parses as a number and the format name is known to
                // TentarFormatarValorAgente. Otherwise the raw text is kept. Example: "1234.5"
                // with format "monetario" becomes the pt-BR currency text "R$ 1.234,50".
                texto = valorFormatado;
            }

            // Keys are applied in the dictionary's enumeration order, each over the text left by
            // the previous ones.
            resultado = resultado.Replace(
                "#" + campo.Key + "#",
                texto,
                StringComparison.OrdinalIgnoreCase);
        }

        return resultado;
    }

    /// <summary>
    /// Joins per-row messages into one, separated by blank lines, and keeps the shared header only
    /// on the first message. The header is the model text above the line that holds its first
    /// #field# marker. Later messages that start with it have it stripped. Example: model
    /// "Metas\n#Loja# #Valor#" gives header "Metas", so "Metas\nA 1" and "Metas\nB 2" become
    /// "Metas\nA 1\n\nB 2".
    /// </summary>
    private static string ConsolidarMensagensAgente(
        string mensagemModelo,
        IEnumerable<string> mensagens)
    {
        // Messages that are blank after line-break normalisation are dropped before anything else.
        List<string> unicas = mensagens
            .Select(NormalizarQuebrasMensagemAgente)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList();

        // With no non-blank message the result is empty, not the header alone.
        if (unicas.Count == 0)
        {
            return "";
        }

        string modelo = NormalizarQuebrasMensagemAgente(
            mensagemModelo ?? "");

        Match ultimoCampo = Regex.Match(
            modelo,
            @"#[^#]+#");

        string trechoUnico = "";

        if (ultimoCampo.Success)
        {
            // Searching backward from the marker takes only the lines above the marker's line as
            // the header. A marker on the first line leaves inicio at -1, and nothing is stripped.
            int inicio = modelo.LastIndexOf(
                '\n',
                ultimoCampo.Index);

            if (inicio >= 0)
            {
                trechoUnico = modelo
                    .Substring(0, inicio)
                    .Trim();
            }
        }

        // The first message is kept whole, header included.
        List<string> blocos = new List<string> { unicas[0] };

        foreach (string item in unicas.Skip(1))
        {
            string bloco = item;

            // The header is matched only at the start and ignoring case; a message whose opening
            // differs is added whole.
            if (!string.IsNullOrWhiteSpace(trechoUnico) &&
                bloco.StartsWith(
                    trechoUnico,
                    StringComparison.OrdinalIgnoreCase))
            {
                bloco = bloco
                    .Substring(trechoUnico.Length)
                    .TrimStart('\n')
                    .Trim();
            }

            // A message that was only the header disappears instead of leaving an empty block.
            if (!string.IsNullOrWhiteSpace(bloco))
            {
                blocos.Add(bloco);
            }
        }

        return string.Join("\n\n", blocos);
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF before trimming, so header matching and the '\n' searches see
    /// one line-break form; null becomes empty.
    /// </summary>
    private static string NormalizarQuebrasMensagemAgente(string texto)
    {
        return (texto ?? "")
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Trim();
    }

    /// <summary>
    /// Finds a field's format name. It looks first in the DicionarioJson array of the data source
    /// named by metadata's fonteDadosId. It then looks in the dictionary table, where the most
    /// frequent non-blank format for that field wins, with ties broken by format text. Names are
    /// compared trimmed and ignoring case in both places. Returns empty when nothing is found or a
    /// lookup throws.
    /// </summary>
    private string ObterFormatoCampoAgente(
        JObject metadata,
        string campo)
    {
        if (string.IsNullOrWhiteSpace(campo))
        {
            return "";
        }

        // A formatação sob demanda fica em FontesDadosAgentes.DicionarioJson.
        long fonteDadosId = metadata["fonteDadosId"]?
            .Value<long?>() ?? 0;

        // A missing, null or non-positive fonteDadosId skips the per-source lookup; metadata
        // itself must be non-null because it is read outside any try.
        if (fonteDadosId > 0)
        {
            try
            {
                using var cnAlerta =
                    new SQLiteConnection(fconexaoalertas());

                cnAlerta.Open();

                using var cmdFonte = cnAlerta.CreateCommand();

                cmdFonte.CommandText = @"
                    SELECT coalesce(DicionarioJson,'[]')
                      FROM FontesDadosAgentes
                     WHERE Id=@id
                     LIMIT 1;";

                cmdFonte.Parameters.AddWithValue(
                    "@id",
                    fonteDadosId);

                string dicionarioJson =
                    Convert.ToString(
                        cmdFonte.ExecuteScalar()) ?? "[]";

                // Text that is not a JSON array makes Parse throw, which lands in the empty catch
                // and falls through to the dictionary table; non-object entries are skipped.
                foreach (JObject item in JArray
                    .Parse(dicionarioJson)
                    .OfType<JObject>())
                {
                    // The entry's field name comes from a property called campo or nome, whichever
                    // appears first in the object.
                    string nomeCampo = item.Properties()
                        .FirstOrDefault(p =>
                            p.Name.Equals(
                                "campo",
                                StringComparison.OrdinalIgnoreCase) ||
                            p.Name.Equals(
                                "nome",
                                StringComparison.OrdinalIgnoreCase))
                        ?.Value?
                        .ToString()?
                        .Trim() ?? "";

                    if (!nomeCampo.Equals(
                        campo.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string formatacao = item.Properties()
                        .FirstOrDefault(p =>
                            p.Name.Equals(
                                "formatacao",
                                StringComparison.OrdinalIgnoreCase))
                        ?.Value?
                        .ToString()?
                        .Trim() ?? "";

                    // The first entry that matches the field ends the search even when its format
                    // is blank, returning empty without consulting the dictionary table.
                    return string.IsNullOrWhiteSpace(formatacao)
                        ? ""
                        : formatacao;
                }
            }
            catch
            {
                // Se a fonte sob demanda não existir, usa o dicionário comum.
            }
        }

        // Reaproveita a formatação já cadastrada no dicionário.
        try
        {
            using var cnDic =
                new SQLiteConnection(fconexaodic());

            cnDic.Open();

            using var cmdDic = cnDic.CreateCommand();

            // Groups by the exact stored format text, so spellings that differ only in case or
            // spacing are counted separately.
            cmdDic.CommandText = @"
                SELECT formatacao, COUNT(*) AS quantidade
                  FROM dicionario
                 WHERE lower(trim(campo))=lower(trim(@campo))
                   AND formatacao IS NOT NULL AND trim(formatacao)<>''
                 GROUP BY formatacao
                 ORDER BY quantidade DESC, formatacao
                 LIMIT 1;";

            cmdDic.Parameters.AddWithValue("@campo", campo.Trim());

            // ExecuteScalar gives null when no row matches, which ends as an empty string.
            return Convert.ToString(cmdDic.ExecuteScalar())?
                .Trim() ?? "";
        }
        catch
        {
            // Any database error on this lookup yields no format instead of an exception.
            return "";
        }
    }

    /// <summary>
    /// Maps a format name, trimmed and lower-cased, to a pt-BR number format and reports whether
    /// the name was known. Percentual prints the value as is, not times 100, so 12.5 becomes
    /// "12,50%". For 1234.56, "0" gives "1.235" and "4" gives "1.234,5600". Unknown or blank names
    /// give false and an empty result.
    /// </summary>
    private static bool TentarFormatarValorAgente(
        decimal valor,
        string formato,
        out string resultado)
    {
        var cultura = CultureInfo.GetCultureInfo("pt-BR");
        string f = (formato ?? "").Trim().ToLowerInvariant();

        resultado = f switch
        {
            "moeda_brl" or "monetário" or "monetario" =>
                valor.ToString("C2", cultura),
            "monetário 3 decimais" or "monetario 3 decimais" =>
                valor.ToString("C3", cultura),
            "percentual" =>
                valor.ToString("N2", cultura) + "%",
            "numero" or "2" =>
                valor.ToString("N2", cultura),
            "0" =>
                valor.ToString("N0", cultura),
            "3" =>
                valor.ToString("N3", cultura),
            "4" =>
                valor.ToString("N4", cultura),
            _ => ""
        };

        // Every known branch yields non-empty text, so an empty result is the signal for an
        // unknown format.
        return !string.IsNullOrEmpty(resultado);
    }

    /// <summary>
    /// Rewrites occurrences of the manual value already written in the message into its formatted
    /// form. The message is returned unchanged when it is blank, the value does not parse or the
    /// format is unknown. A match is replaced by the bare number after R$, by the number without %
    /// before %, and otherwise by the full formatted text, so symbols are not doubled.
    /// </summary>
    private static string FormatarValorManualNaMensagem(
        string mensagem,
        string valorManual,
        string formato)
    {
        if (string.IsNullOrWhiteSpace(mensagem) ||
            !TentarDecimalAgente(valorManual, out decimal valor) ||
            !TentarFormatarValorAgente(valor, formato, out string formatado))
        {
            return mensagem ?? "";
        }

        string numeroFormatado = formatado;

        if (numeroFormatado.StartsWith(
            "R$",
            StringComparison.OrdinalIgnoreCase))
        {
            // Drops the currency symbol pt-BR puts in front, e.g. "R$ 1.600,00" becomes
            // "1.600,00", for matches that already follow an R$ in the message.
            numeroFormatado = numeroFormatado.Substring(2).TrimStart();
        }

        // Example: "12,50%" becomes "12,50" for matches that already have % after them.
        string percentualFormatado = formatado.EndsWith(
            "%",
            StringComparison.Ordinal)
            ? formatado.TrimEnd('%').TrimEnd()
            : formatado;

        // Invariant text of the parsed decimal, which keeps the input's scale: "1600" stays "1600"
        // and "1600,5" becomes "1600.5".
        string numeroSemFormato = valor.ToString(
            CultureInfo.InvariantCulture);

        // Aceita o número externo como inteiro ou decimal puro. Casos como
        // 1.600 e 1600,50 não são apagados por uma varredura cega.
        string padrao =
            @"(?<![\d.,])" +
            Regex.Escape(numeroSemFormato) +
            @"(?:[.,]0+)?(?!\d)";

        // The lookbehind rejects a digit, point or comma before the number and the lookahead a
        // digit after it. With value 1600, "11600" and "1.1600" stay untouched while "1600",
        // "1600,00" and "1600.0" match. The optional [.,]0+ tail pulls zero decimals into the
        // replacement.
        return Regex.Replace(
            mensagem,
            padrao,
            match =>
            {
                // The text around the match is cut from the original message, so the R$ and %
                // checks see the source text, not earlier replacements.
                string antes = mensagem.Substring(
                    0,
                    match.Index);

                string depois = mensagem.Substring(
                    match.Index + match.Length);

                // Only white space may separate R$ from the number for the bare form to be used;
                // case is ignored.
                if (Regex.IsMatch(
                    antes,
                    @"R\$\s*$",
                    RegexOptions.IgnoreCase))
                {
                    return numeroFormatado;
                }

                if (Regex.IsMatch(
                    depois,
                    @"^\s*%"))
                {
                    return percentualFormatado;
                }

                return formatado;
            });
    }

    /// <summary>
    /// Picks the text shown for an item. It uses ValorFormatado when UsarValorFormatado is true and
    /// that key exists, else ValorCalculado, else empty. Conversion uses pt-BR, so a decimal 1234.5
    /// becomes "1234,5" without grouping.
    /// </summary>
    private static string ObterValorExibicaoAgente(
        Dictionary<string, object> item)
    {
        bool usarFormatado = item.TryGetValue(
            "UsarValorFormatado",
            out object usar) &&
            Convert.ToBoolean(
                usar,
                CultureInfo.InvariantCulture);

        object valor = usarFormatado &&
            item.TryGetValue("ValorFormatado", out object visivel)
            ? visivel
            : item.TryGetValue("ValorCalculado", out object correspondente)
                ? correspondente
                : "";

        return Convert.ToString(
            valor,
            CultureInfo.GetCultureInfo("pt-BR")) ?? "";
    }

    /// <summary>
    /// Accepts days separated by commas, semicolons, pipes, slashes or white space, and returns
    /// true when any entry names diaAtual. Blank input allows no day, and unrecognised entries are
    /// ignored. Example: "1;3|5" allows Monday, Wednesday and Friday.
    /// </summary>
    private static bool DiaSemanaPermitido(
        string diasSemana,
        DayOfWeek diaAtual)
    {
        if (string.IsNullOrWhiteSpace(diasSemana))
        {
            return false;
        }

        // White space also separates entries, so "segunda feira" is read as two tokens.
        List<string> dias = Regex
            .Split(diasSemana, @"[,;|/\s]+")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        if (dias.Count == 0)
        {
            return false;
        }

        foreach (string dia in dias)
        {
            DayOfWeek? diaConfigurado = ConverterDiaSemana(dia);

            if (diaConfigurado.HasValue &&
                diaConfigurado.Value == diaAtual)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves one day token. Digits 0 to 6 follow DayOfWeek numbering, with 0 as Sunday. Then
    /// full and abbreviated day names of every available culture are tried, then a fixed Portuguese
    /// list. Comparison is on accent-free lower-case text, so "Sábado" and "sabado" match alike.
    /// The first culture enumerated that has the token decides the day.
    /// </summary>
    private static DayOfWeek? ConverterDiaSemana(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        string valor = Normalizar(texto);

        // Numbers outside 0 to 6, such as 7, are not taken as codes and go on to the name lookups.
        if (int.TryParse(valor, out int codigo) &&
            codigo >= 0 &&
            codigo <= 6)
        {
            return (DayOfWeek)codigo;
        }

        // The cultures returned depend on the globalization data of the host, which is why the
        // fixed Portuguese list below is tried when no culture matches.
        foreach (CultureInfo cultura in CultureInfo.GetCultures(
            CultureTypes.AllCultures))
        {
            DateTimeFormatInfo formato = cultura.DateTimeFormat;

            for (int i = 0; i < 7; i++)
            {
                DayOfWeek dia = (DayOfWeek)i;

                string nome = Normalizar(formato.GetDayName(dia));

                string abreviado = Normalizar(
                    formato.GetAbbreviatedDayName(dia));

                if (valor == nome ||
                    valor == abreviado)
                {
                    return dia;
                }
            }
        }

        return valor switch
        {
            "domingo" or "dom" => DayOfWeek.Sunday,
            "segunda" or "seg" or "segunda-feira" => DayOfWeek.Monday,
            "terça" or "terca" or "ter" or "terca-feira"
                => DayOfWeek.Tuesday,
            "quarta" or "qua" or "quarta-feira" => DayOfWeek.Wednesday,
            "quinta" or "qui" or "quinta-feira" => DayOfWeek.Thursday,
            "sexta" or "sex" or "sexta-feira" => DayOfWeek.Friday,
            "sábado" or "sabado" or "sab" => DayOfWeek.Saturday,
            _ => null
        };
    }

    /// <summary>
    /// Trims, lower-cases and strips diacritics. FormD splits "ç" into "c" plus a combining mark,
    /// the NonSpacingMark filter drops the mark and FormC recomposes what is left. Throws on null,
    /// so callers check for blank first.
    /// </summary>
    private static string Normalizar(string texto)
    {
        texto = texto.Trim().ToLowerInvariant();

        string normalizado = texto.Normalize(
            NormalizationForm.FormD);

        StringBuilder sb = new StringBuilder();

        foreach (char c in normalizado)
        {
            UnicodeCategory categoria =
                CharUnicodeInfo.GetUnicodeCategory(c);

            if (categoria != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(
            NormalizationForm.FormC);
    }

    /// <summary>
    /// Renders the first page of a PDF to PNG with Docnet and ImageSharp, and returns a new stream
    /// at position 0 or null on any failure. The target scales exportSize from 96 DPI to dpi, so
    /// 800×600 at 300 DPI becomes 2500×1875. The smaller side goes to PageDimensions first and the
    /// larger second. The caller owns the returned stream.
    /// </summary>
    public static MemoryStream PdfToPng_Windows(
        MemoryStream pdfStream,
        Size exportSize,
        int dpi = 300)
    {
        try
        {
            pdfStream.Position = 0;

            int largura = (int)(exportSize.Width * dpi / 96f);
            int altura = (int)(exportSize.Height * dpi / 96f);

            int menor = Math.Min(largura, altura);
            int maior = Math.Max(largura, altura);

            using (var docReader = DocLib.Instance.GetDocReader(
                pdfStream.ToArray(),
                new Docnet.Core.Models.PageDimensions(menor, maior)))
            {
                using (var pageReader = docReader.GetPageReader(0))
                {
                    int pageWidth = pageReader.GetPageWidth();
                    int pageHeight = pageReader.GetPageHeight();

                    // GetImage returns four bytes per pixel in B, G, R, A order; swapping bytes 0
                    // and 2 of each pixel gives the R, G, B, A layout Rgba32 expects.
                    byte[] rawBytes = pageReader.GetImage();

                    for (int i = 0; i < rawBytes.Length; i += 4)
                    {
                        byte temp = rawBytes[i];
                        rawBytes[i] = rawBytes[i + 2];
                        rawBytes[i + 2] = temp;
                    }

                    // Reinterprets the byte array as pixels without copying; its length must cover
                    // pageWidth × pageHeight pixels for LoadPixelData.
                    ReadOnlySpan<
                        SixLabors.ImageSharp.PixelFormats.Rgba32> rgba =
                        MemoryMarshal.Cast<byte,
                            SixLabors.ImageSharp.PixelFormats.Rgba32>(
                            rawBytes);

                    using var image =
                        SixLabors.ImageSharp.Image.LoadPixelData<
                            SixLabors.ImageSharp.PixelFormats.Rgba32>(
                            rgba,
                            pageWidth,
                            pageHeight);

                    var resultado = new MemoryStream();

                    image.Save(
                        resultado,
                        new SixLabors.ImageSharp.Formats.Png.PngEncoder
                        {
                            CompressionLevel =
                                SixLabors.ImageSharp.Formats.Png
                                    .PngCompressionLevel.Level3
                        });

                    // Rewound so the caller can read the PNG from the start.
                    resultado.Position = 0;

                    return resultado;
                }
            }
        }
        catch (Exception)
        {
            // Any failure, such as a PDF with no pages or unreadable bytes, is reported only as
            // null.
            return null;
        }
    }



    /// <summary>
    /// Writes a one-page PDF at pdfPath, replacing any existing file. The page is exactly the
    /// image's size, and the image is placed at the origin with no margins, so it fills the page.
    /// </summary>
    public void ConvertPngToPdf(
      string pngPath,
      string pdfPath)
    {
        // Carrega dados da imagem
        var imageData = ImageDataFactory.Create(pngPath);

        // Tamanho exato da página = tamanho da imagem
        var pageSize = new PageSize(
            imageData.GetWidth(),
            imageData.GetHeight());
        // The file is complete only after both using blocks close.
        using (var pdf = new PdfDocument(new PdfWriter(pdfPath)))
        {
            
         using  (var document = new Document(pdf, pageSize))
            {
         document.SetMargins(0, 0, 0, 0);

         var image = new iText.Layout.Element.Image(imageData);

            // Força dimensões exatas (útil se vier com DPI diferente)
            image.ScaleAbsolute(
                imageData.GetWidth(),
                imageData.GetHeight());

            // iText measures from the bottom-left corner, so (0, 0) with a page-sized image covers
            // the whole page.
            image.SetFixedPosition(0, 0);

            document.Add(image);
            }
        }
    }

    /// <summary>
    /// Days in the month of data, e.g. 31 for any January and 29 for February of a leap year.
    /// </summary>
    public int ultimo_dia(DateTime data)
    {
        return DateTime.DaysInMonth(data.Year, data.Month);
    }
    /// <summary>
    /// Writes the whole buffer of stream to path, replacing any existing file; MemoryStream.WriteTo
    /// ignores the stream's position.
    /// </summary>
    private void SaveFile(MemoryStream stream, string path)
    {

        FileStream file = System.IO.File.Create(path);
        stream.WriteTo(file);
        file.Close();
    }

    /// <summary>
    /// Evaluates the goal notifications against the exported dashboard item. It sets the thread
    /// culture from idioma(), turns the item named by gcomp into a list whose first row is the
    /// header, then runs each metasNotificacao entry over the data rows. Any exception stops the
    /// whole run, and the log records parte, a stage marker updated along the way.
    /// </summary>
    protected void Custom_Export(object sender, CustomExportWebEventArgs e)
    {
        int parte = 0;
        try
        {

            string pathDashboard = mpathr() + "/" + gempresa +
                "/intranet/" + gmodulo + "/DashboardWeb";
      
            var multidimensionalData = e.GetItemData(gcomp);
            var axisNames = multidimensionalData.GetAxisNames();
            List<List<string>> result = new();
            var pcultura = idioma();
            grava_log("cultura", pcultura, "", 1);
            try
            {
                // CreateSpecificCulture throws for an unknown name, which selects the pt-BR
                // fallback; the culture stays set on the thread after this method returns.
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    System.Globalization.CultureInfo.CreateSpecificCulture(pcultura);
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    new System.Globalization.CultureInfo(pcultura);
            }
            catch
            {
                System.Threading.Thread.CurrentThread.CurrentCulture =
                    new System.Globalization.CultureInfo("pt-BR");
                System.Threading.Thread.CurrentThread.CurrentUICulture =
                    new System.Globalization.CultureInfo("pt-BR");
            }
            grava_log_job("custom_export dashboardId", e.DashboardId, gcomp, 0);
            grava_log_job("axisNames ALL", string.Join(",", axisNames), axisNames.Length.ToString(), 0);
            // The axis checks run in order and a later match overwrites the earlier result, so an
            // item with a Sparkline or Default axis ends with the one-dimension layout built from
            // its first axis.
            if (axisNames.IndexOf("Row") >= 0 && axisNames.IndexOf("Column") >= 0)
            {
                result = GetTwoDimensionsData(multidimensionalData, "Column",
                                  "Row", true);

            }
            if (axisNames.IndexOf("Argument") >= 0 && axisNames.IndexOf("Series") >= 0)
            {
                result = GetTwoDimensionsData(multidimensionalData, "Series",
                                  "Argument", false);

            }
            if (axisNames.IndexOf("Sparkline") >= 0 || axisNames.IndexOf("Default") >= 0)
            {
                result = GetOneDimensionData(multidimensionalData, axisNames[0]);
            }
            parte = 1;
            grava_log_job("result: " + e.DashboardId, string.Join(" || ", result.Select((linha, i) => $"[{i}] " + string.Join(" | ", linha))), "", 0);
            NotificacoesMetasDashboardJob jobClass = new NotificacoesMetasDashboardJob();
            // The column indexes are found again from the header row for each notification.
            int indexCampo1 = -1, indexCampo2 = -1, indexCampowhats = -1;
            object valorConvertido = null;
            // valores is positional. Items 0 and 2 are column specs split by "--", with the column
            // name first and, when there are three parts, a description third. Item 1 is the
            // operator, 3 a manual value, 5 the recipients text, 6 the text passed to
            // obtenhaMensagem and 8 contacts joined by "++". Items 11, 12 and 14 are read only
            // when present. Shorter arrays throw and end the run.
            foreach ((long idnotificacao, string[] valores, string dashboardNomeArquivo) in metasNotificacao)
            {
                parte = 80; var campo1 = valores[0].Split("--")[0].Trim();
                string descCampo1 = campo1;
                if (!string.IsNullOrEmpty(campo1) &&
                    valores[0].Split("--").Length == 3)
                {
                    descCampo1 = valores[0].Split("--")[2].Trim();
                }
                string condicao = valores[1];
                string campo2 = valores[2].Split("--")[0].Trim();
                string descCampo2 = "";
                if (!string.IsNullOrEmpty(campo2) &&
                    valores[2].Split("--").Length == 3)
                {
                    descCampo2 = valores[2].Split("--")[2].Trim();
                }
                string valorManual = valores[3];
                string datahora = valores[5];
                string diasSemana = valores[6];
                string telefone = valores[8];
                string[] contatos = telefone.Split("++");
                foreach (string contato in contatos)
                {
                    if (!string.IsNullOrEmpty(contato))
                    {
                        // A contact "a,b[,c]" with a non-empty b appends "b,a[,c]" to datahora
                        // after a ";", e.g. "p1,u1,e1" adds "u1,p1,e1".
                        string[] vetorContato = contato.Split(",");
                        if (vetorContato.Length > 1 && !string.IsNullOrEmpty(vetorContato[1]))//login usuario menos - incluida como default para pegar o celular (campo 2)
                        {
                            if (!String.IsNullOrEmpty(datahora))
                            {
                                datahora += ";";
                            }
                            datahora += vetorContato[1] + "," + vetorContato[0];
                            if (vetorContato.Length > 2)
                            {
                                datahora += "," + vetorContato[2];
                            }
                        }

                    }
                }
                if (valores.Length >= 12 && !string.IsNullOrEmpty(valores[11])) //login usuario mais
                {
                    datahora = datahora + ";" + valores[11];
                }
                parte = 2;
                int primeiro = 0;
                string campowhats = "";
                string codigonotificacao = "";
                if (valores.Length >= 13)
                {
                    codigonotificacao = valores[12];
                }
                if (valores.Length >= 15)
                {
                    campowhats = valores[14]; //nome do campo do celular
                }
                // The first row of result is the header and sets the columns for campo1, campo2
                // and the phone field, with campo1 falling back to column 0. Every later row is a
                // data row.
                foreach (List<string> linha in result) //pega a linha. Das linhas obtidas do grafico para comparar com dados da notificacao
                {
                    if (primeiro == 0)//cabecalho da tabela: localiza as colunas
                    {
                        indexCampo1 = linha.FindIndex(x => (x ?? "") == (campo1 ?? ""));
                        indexCampo2 = linha.FindIndex(x => (x ?? "") == (campo2 ?? ""));
                        indexCampowhats = linha.FindIndex(x => (x ?? "") == (campowhats ?? ""));
                        if (indexCampo1 < 0 && linha.Count > 0)
                        {
                            indexCampo1 = 0; //DEFAULT
                        }
                        primeiro = primeiro + 1;
                    }
                    else
                    {
                        grava_log_job("resultcampo1index: ", indexCampo1.ToString(), linha.Count.ToString(), 0);
                        if (linha.Count >= indexCampo1)
                        {
                            // Cells may hold "raw|display": the raw part is compared and the
                            // display part, when present, is shown. Example: "1500|R$ 1.500,00"
                            // compares 1500 and shows "R$ 1.500,00".
                            string campo1resultvalor = linha[indexCampo1].Split("|")[0];
                            grava_log_job("resultCampo1Value", campo1resultvalor, "", 0);
                            // Rows with an empty raw value in the first column are skipped.
                            if (!string.IsNullOrEmpty(campo1resultvalor))
                            {
                                parte = 3;
                                object campo1_2Visivel;
                                if (linha[indexCampo1].Split("|").Length > 1)
                                {
                                    campo1_2Visivel = linha[indexCampo1].Split("|")[1];
                                }
                                else
                                {
                                    campo1_2Visivel = linha[indexCampo1];
                                }
                                object campo2_2resultvalor;
                                // A manual value replaces the second column and is also the
                                // value shown in the message.
                                if (!string.IsNullOrEmpty(valorManual))
                                {
                                    campo2_2resultvalor = valorManual;
                                    valorConvertido = valorManual;
                                }
                                else if (indexCampo2 < 0)
                                {
                                    continue;
                                }
                                else
                                {
                                    campo2_2resultvalor = linha[indexCampo2].Split("|")[0];
                                    if (linha[indexCampo2].Split("|").Length > 1)
                                    {
                                        valorConvertido = linha[indexCampo2].Split("|")[1];
                                    }
                                    else
                                    {
                                        valorConvertido = linha[indexCampo2];
                                    }
                                }
                                string tituloIA = linha[0];
                                string tituloNotificacao = descCampo1;
                                string tituloManual = descCampo2;
                                // The subject has the form "first cell - (description) shown
                                // value, operator, shown target (label raw/raw target)". The
                                // column name replaces a missing description, and "valor livre" is
                                // the label when both the second description and the second column
                                // are empty.
                                string textocorpo = tituloIA + " - " + "(" + (!(descCampo1 != "") ? campo1 : descCampo1) + ") " + Conversions //assunto inicial do e-mail baseado no campo da query
                                                .ToString(campo1_2Visivel) + " " + condicao + " " + Conversions.ToString(valorConvertido) +
                                            " (" + (Operators.ConditionalCompareObjectEqual(Operators.ConditionalCompareObjectNotEqual(tituloManual, "", false) ? tituloManual : campo2, "", false) ? "valor livre" : campo2) + campo1resultvalor + "/" + Conversions.ToString(campo2_2resultvalor) + ")";
                                // When a phone column is configured and found, the recipients text
                                // becomes this row's cell for this and the following rows.
                                if (campowhats != "" && indexCampowhats >= 0)
                                {
                                    datahora = linha[indexCampowhats].Trim();
                                }
                                parte = 4;

                                // Values are normalised to invariant form. A value that cannot be
                                // read falls back to turning commas into points.
                                campo1resultvalor = TentarDecimalAgente(campo1resultvalor, out decimal campo1Numero) ? campo1Numero.ToString(CultureInfo.InvariantCulture) : campo1resultvalor.Replace(",", ".");//troca virgula por ponto para calcular corretamente
                                // Example: "1.234,56" becomes "1234.56", and a leading point gets
                                // a zero so ".5" reads as "0.5".
                                if (campo1resultvalor.StartsWith("."))
                                {
                                    campo1resultvalor = "0" + campo1resultvalor;
                                }
                                parte = 44;
                                // Same normalisation for the target, which is the manual value or
                                // the raw part of the second column.
                                campo2_2resultvalor = TentarDecimalAgente(campo2_2resultvalor.ToString(), out decimal campo2Numero) ? campo2Numero.ToString(CultureInfo.InvariantCulture) : campo2_2resultvalor.ToString().Replace(",", ".");//troca virgula por ponto para calcular corretamente
                                if (campo2_2resultvalor.ToString().StartsWith("."))
                                {
                                    campo2_2resultvalor = "0" + campo2_2resultvalor;
                                }
                                parte = 45;
                                grava_log_job("manual: " + campo1resultvalor, campo2_2resultvalor.ToString(), condicao, 0);
                                // Parse throws on text that is still not a number, which ends the
                                // run in the catch below. An operator other than the five listed
                                // adds nothing. On a match each branch adds the same eight items:
                                // subject, loginMmeta, message, empresa, modulo, dashboard id,
                                // gcomp and notification code.
                                if (condicao == ">")
                                {
                                    if (decimal.Parse(campo1resultvalor, CultureInfo.InvariantCulture) > decimal.Parse(campo2_2resultvalor.ToString(), CultureInfo.InvariantCulture))
                                    {
                                        // obtenhaMensagem fills the #column# markers of valores[6]
                                        // with this row's cells, using result[0] as the header.
                                        List<string> r = new List<string> { textocorpo, loginMmeta,
                                   obtenhaMensagem(diasSemana, linha, result[0], e.DashboardId.ToString()), empresa,
                                 modulo, e.DashboardId.ToString(), gcomp, codigonotificacao };
                                        lista.Add(r);
                                    }
                                }
                                else if (condicao == "=")
                                {
                                    parte = 46;
                                    grava_log_job("resultCampo1-2Value", campo1resultvalor, campo2_2resultvalor.ToString(), 0);
                                    if (decimal.Parse(campo1resultvalor, CultureInfo.InvariantCulture) == decimal.Parse(campo2_2resultvalor.ToString(), CultureInfo.InvariantCulture))
                                    {
                                        List<string> r = new List<string> { textocorpo, loginMmeta,
                                       obtenhaMensagem(diasSemana, linha, result[0], e.DashboardId.ToString()),  empresa,
                                     modulo, e.DashboardId.ToString(), gcomp, codigonotificacao };
                                        lista.Add(r);

                                    }
                                }
                                else if (condicao == ">=")
                                {
                                    if (decimal.Parse(campo1resultvalor, CultureInfo.InvariantCulture) >= decimal.Parse(campo2_2resultvalor.ToString(), CultureInfo.InvariantCulture))
                                    {
                                        List<string> r = new List<string> { textocorpo, loginMmeta,
                                  obtenhaMensagem(diasSemana, linha, result[0], e.DashboardId.ToString()),  empresa,
                                modulo, e.DashboardId.ToString(), gcomp, codigonotificacao };
                                        lista.Add(r);

                                    }
                                }
                                else if (condicao == "<")
                                {
                                    if (decimal.Parse(campo1resultvalor, CultureInfo.InvariantCulture) < decimal.Parse(campo2_2resultvalor.ToString(), CultureInfo.InvariantCulture))
                                    {
                                        List<string> r = new List<string>  { textocorpo, loginMmeta,
                                   obtenhaMensagem(diasSemana, linha, result[0], e.DashboardId.ToString()), empresa,
                                  modulo, e.DashboardId.ToString(), gcomp, codigonotificacao };
                                        lista.Add(r);

                                    }
                                }
                                else if (condicao == "<=")
                                {
                                    if (decimal.Parse(campo1resultvalor, CultureInfo.InvariantCulture) <= decimal.Parse(campo2_2resultvalor.ToString(), CultureInfo.InvariantCulture))
                                    {
                                        List<string> r =  new List<string> { textocorpo, loginMmeta,
                                  obtenhaMensagem(diasSemana, linha,result[0], e.DashboardId.ToString()), empresa,
                                modulo, e.DashboardId.ToString(), gcomp, codigonotificacao };
                                        lista.Add(r);

                                    }
                                }
                                primeiro = primeiro + 1;
                            }
                        }
                    }
                }//Fim Linha da tabela

            }//Fim converçao de dados da notificação
        }
        catch (Exception ex)
        {
            // Only the error message and the last stage reached are logged; rows already added to
            // lista stay there.
            grava_log_job("Erro custom_export Notif Metas-1: " + parte.ToString(), ex.Message, "", 0);
        }
    }

    /// <summary>
    /// Replaces each #header# marker in mensagem with the cell at the same index of linha,
    /// preferring the display part after | when the cell has one. Example: header "Loja" and cell
    /// "7|Centro" turn "#Loja#" into "Centro". Matching is case-sensitive, and linha needs a cell
    /// for every header entry whose marker appears.
    /// </summary>
    private string obtenhaMensagem(string mensagem, List<string> linha, List<string> header, string dashboardId) 
    {
        string pathDashboard = mpathr() + "/" + gempresa +
                 "/intranet/" + gmodulo + "/DashboardWeb";
  
        int primeiro = 0;
        foreach (string item in header)
        {
            string colunatabela = item;
            if (mensagem.Contains("#" + colunatabela + "#"))
            {
                string[] indice = linha[primeiro].Split("|");
                string valordosgrafico = indice[0];
                if (indice.Length > 1)
                {
                    valordosgrafico = indice[1];
                }
                mensagem = mensagem.Replace("#" + colunatabela + "#", valordosgrafico);
            }
            primeiro++;
        }
        return mensagem;
    }
}

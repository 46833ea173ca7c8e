using System.IO.Compression;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// The raw answers of a paged JSON connection written as a zip (one entry per answer, by variant,
/// window and page), read as the connection reads them, for Conexoes/ExportarRespostaBrutaJson.
/// Returns false when the answer limit cut the export short.
/// </summary>
public static class JsonRawExport
{
    const int MaxAnswers = 2000;

    sealed class LimitReached : Exception { }

    public static async Task<bool> WriteAsync(Stream target, string url, string headers, string parameters,
        JsonApiOptions options, CancellationToken cancellationToken)
    {
        int count = 0;
        using var zip = new ZipArchive(target, ZipArchiveMode.Create, leaveOpen: true);
        try
        {
            await JsonApiConnectionReader.ReadAsync(url, headers, parameters, options, cancellationToken, testOnly: false,
                rawResponse: answer =>
                {
                    if (++count > MaxAnswers) throw new LimitReached();
                    string name = (answer.Variant.Length > 0 ? Safe(answer.Variant) + "/" : "")
                        + (answer.WindowStart != DateTime.MinValue ? answer.WindowStart.ToString("yyyyMMdd") + "-" : "")
                        + "pagina-" + answer.Page.ToString("0000") + ".json";
                    using var entry = zip.CreateEntry(name).Open();
                    entry.Write(answer.Body);
                },
                rawOnly: true);
            return true;
        }
        catch (LimitReached)
        {
            return false;
        }
    }

    static string Safe(string s) => string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
}

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// The headers of a JSON connection (column <c>pheader</c>): entries "Name,Value", one per line
/// or separated by ';'. Callers split each entry at its first comma.
/// </summary>
public static class JsonApiHeaders
{
    public static string[] Split(string? headers)
    {
        if (string.IsNullOrWhiteSpace(headers)) return Array.Empty<string>();
        return headers.Split(new[] { "\r\n", "\n", "\r", ";" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(h => h.Trim())
            .Where(h => h.Length > 0)
            .ToArray();
    }
}

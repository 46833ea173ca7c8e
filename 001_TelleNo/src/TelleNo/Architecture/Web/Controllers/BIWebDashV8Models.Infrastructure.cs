/*
 * Maps model names to a sort rank, a support check and the list of effort levels each name
 * accepts. All three lowercase the name or treat null as empty.
 */
namespace TelleNo.Architecture.Web.Controllers;

internal static class DashboardIaModelOptions
{
    /// <summary>
    /// Versioned names score lower for newer versions, with a small suffix term breaking ties;
    /// version 5.2 ending "-pro" gives -(50000 + 200) + 0 = -50200.
    /// </summary>
    public static int Order(string? model)
    {
        var value = (model ?? "").ToLowerInvariant();
        var match = System.Text.RegularExpressions.Regex.Match(value, @"^gpt-(\d+)(?:\.(\d+))?");
        if (match.Success)
        {
            var major = int.Parse(match.Groups[1].Value);
            var minor = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0;
            var family = value.EndsWith("-pro") ? 0 : value.EndsWith("-sol") ? 1 : value.EndsWith("-terra") ? 2 : value.EndsWith("-luna") ? 3 : value.Contains("mini") ? 5 : value.Contains("chat") ? 6 : 1;
            return -(major * 10000 + minor * 100) + family;
        }
        if (value.StartsWith("o4")) return 10;
        if (value.StartsWith("o3")) return 20;
        return 100;
    }

    public static bool IsSupported(string? model) => System.Text.RegularExpressions.Regex.IsMatch(model ?? "", @"^(gpt-6-astra|gpt-5\.6-(sol|terra|luna)|gpt-5(?:\.[1-5])?(?:-pro|-mini|-chat-latest)?|gpt-4\.1(?:-mini)?|o3(?:-mini|-pro)?|o4-mini)$");

    /// <summary>
    /// An unlisted name gets an empty array.
    /// </summary>
    public static string[] Efforts(string? model) => (model ?? "").ToLowerInvariant() switch
    {
        "gpt-6-astra" => new[] { "low", "medium", "high", "xhigh", "max" },
        "gpt-5.6-sol" or "gpt-5.6-terra" or "gpt-5.6-luna" => new[] { "none", "low", "medium", "high", "xhigh", "max" },
        "gpt-5.4-mini" or "gpt-5.5" or "gpt-5.4" or "gpt-5.2" => new[] { "none", "low", "medium", "high", "xhigh" },
        "gpt-5.5-pro" or "gpt-5.4-pro" or "gpt-5.2-pro" => new[] { "medium", "high", "xhigh" },
        "gpt-5.1" => new[] { "none", "low", "medium", "high" },
        "gpt-5" or "gpt-5-mini" => new[] { "minimal", "low", "medium", "high" },
        "gpt-5-pro" => new[] { "high" },
        "o3-mini" or "o4-mini" or "o3" => new[] { "low", "medium", "high" },
        _ => Array.Empty<string>()
    };
}

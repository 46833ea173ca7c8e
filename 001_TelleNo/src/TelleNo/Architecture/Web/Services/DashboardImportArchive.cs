/*
 * Screens an uploaded ZIP of dashboards before import. Every entry path is checked, but only files
 * sitting directly in a root-level DashboardWeb folder count as dashboards. Each of those must
 * parse as XML with a Dashboard root element.
 */
using System.IO.Compression;
using System.Xml.Linq;
using DevExpress.DashboardCommon;
namespace TelleNo.Architecture.Web.Services;
public static class DashboardImportArchive
{
    public static string? DashboardName(string entryName)
    {
        var parts = entryName.Replace('\\', '/').Split('/');
        // For example, "DashboardWeb\Vendas.xml" yields "Vendas.xml", while "x/DashboardWeb/a.xml"
        // yields null.
        return parts.Length == 2 && parts[0].Equals("DashboardWeb", StringComparison.OrdinalIgnoreCase) && parts[1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? parts[1] : null;
    }
    public static int Validate(ZipArchive archive)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var normalized = entry.FullName.Replace('\\', '/');
            // This path check runs on every entry, including ones that are not dashboards.
            if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Split('/').Any(p => p == ".." || p == ".")) throw new InvalidDataException("O ZIP contém um caminho inválido.");
            var name = DashboardName(entry.FullName);
            if (name is null) continue;
            // Names compare without regard to case, so A.xml and a.xml count as duplicates.
            if (!names.Add(name)) throw new InvalidDataException("O ZIP contém dashboards duplicados.");
            using var stream = entry.Open();
            var document = XDocument.Load(stream);
            // Only LocalName is compared, so the XML namespace is ignored. Malformed XML throws
            // from Load.
            if (document.Root?.Name.LocalName != "Dashboard") throw new InvalidDataException("XML de dashboard inválido: " + name);
        }
        if (names.Count == 0) throw new InvalidDataException("Nenhum dashboard encontrado no ZIP. Inclua os XMLs na pasta DashboardWeb.");
        return names.Count;
    }
}

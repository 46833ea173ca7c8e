/*
 * Decides whether exporting a dashboard XML needs a browser. The answer is true when the named
 * item, or any item if none is named, is a CustomItem element under the root's Items element.
 */
using System.Xml.Linq;

namespace BIWebIA;

public static class DashboardExportMode
{
    public static bool RequiresBrowser(XDocument document, string? componentId = null)
    {
        var items = document.Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Items")?.Elements()
                   ?? Enumerable.Empty<XElement>();

        if (!string.IsNullOrWhiteSpace(componentId))
        {
            // The ComponentName match is ordinal and case-sensitive, and an unknown id throws
            // instead of returning false.
            var element = items.FirstOrDefault(item => string.Equals((string?)item.Attribute("ComponentName"), componentId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("O componente agendado não existe no dashboard.");
            return element.Name.LocalName == "CustomItem";
        }

        return items.Any(item => item.Name.LocalName == "CustomItem");
    }
}

/*
 * Refuses a dashboard save that would drop the binding or fields of a component fed by a JSON
 * connection. Validate maps the given connection names to data source component names in the
 * previous XML. It then checks each bound item that has data items against the incoming item with
 * the same ComponentName.
 */
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Services;

public static class DashboardJsonBindingGuard
{
    public static void Validate(XDocument previous, XDocument incoming, ISet<string> jsonConnections)
    {
        var sources = previous.Root?.Element("DataSources")?.Elements("ObjectDataSource")
            .Where(s => jsonConnections.Contains((string?)s.Attribute("Name") ?? ""))
            .Select(s => (string?)s.Attribute("ComponentName"))
            .ToHashSet() ?? new HashSet<string?>();
        foreach (var item in previous.Root?.Element("Items")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            if (!sources.Contains((string?)item.Attribute("DataSource"))) continue;
            if (item.Element("DataItems")?.HasElements != true) continue;
            var incomingItem = incoming.Root?.Element("Items")?.Elements()
                .FirstOrDefault(x => (string?)x.Attribute("ComponentName") == (string?)item.Attribute("ComponentName"));
            // Deleting the component is allowed. Otherwise the incoming item must still name a
            // data source and keep its data items, or the save throws.
            if (incomingItem is null || !string.IsNullOrWhiteSpace((string?)incomingItem.Attribute("DataSource")) && incomingItem.Element("DataItems")?.HasElements == true) continue;
            throw new InvalidOperationException($"O painel não foi salvo para preservar o vínculo e os campos do componente '{(string?)item.Attribute("Name")}'. Recarregue o painel após concluir a carga JSON. Para excluir esse componente, remova-o do painel.");
        }
    }
}

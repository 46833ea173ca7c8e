/*
 * Holds named DevExpress connection parameters and their descriptions for the data source wizard,
 * in two dictionaries keyed by the same names. AddConnectionParameter fills both maps.
 * GetDataConnectionParameters hands out parameters only for names present in the description map.
 * SerializeConnections and DeserializeConnections round-trip both maps through JSON.
 * GetDataTableFromJsonString separately flattens a JSON array payload into a DataTable.
 */
using Microsoft.AspNetCore.Http;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace TelleNo.Architecture.Web {
    public class CustomProvider : DevExpress.DataAccess.Web.IDataSourceWizardConnectionStringsProvider {
        public CustomProvider() {
        }
        public System.Collections.Generic.Dictionary<string, string> connections = new System.Collections.Generic.Dictionary<string, string>();
        public System.Collections.Generic.Dictionary<string, DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase> connectionStrings = new System.Collections.Generic.Dictionary<string, DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase>();
        public void AddConnectionParameter(string name, string description, DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase param, string nomeg = "") {
            // Removing before adding gives replace semantics for a repeated name. Any exception,
            // such as a null name failing in ContainsKey, is swallowed, so the maps are left
            // unchanged.
            try {
                if (connectionStrings.ContainsKey(name)) {
                    connectionStrings.Remove(name);
                }
                connectionStrings.Add(name, param);
                if (connections.ContainsKey(name)) {
                    connections.Remove(name);
                }
                connections.Add(name, description);
            } catch (System.Exception) {
            }
        }
        public void DeserializeConnections(string json) {
            // Reads the shape written by SerializeConnections, whose property names match these
            // two public fields, and takes over both dictionaries.
            CustomProvider provider = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomProvider>(json);
            connections = provider.connections;
            connectionStrings = provider.connectionStrings;
        }
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase>> GetAllConnectionParameters() {
            return connectionStrings;
        }
        public System.Collections.Generic.Dictionary<string, string> GetConnectionDescriptions() {
            return connections;
        }
        public DevExpress.DataAccess.ConnectionParameters.DataConnectionParametersBase GetDataConnectionParameters(string name) {
            // Membership is checked in the description map, so a name is served only if
            // AddConnectionParameter, which keeps both maps in step, added it.
            if (GetConnectionDescriptions().ContainsKey(name)) {
                return connectionStrings[name];
            }
            throw new System.ApplicationException("You are not authorized to use this connection.");
        }
        public System.Data.DataTable GetDataTableFromJsonString(string json) {
            JObject root = JObject.Parse(json);
            // First throws if no top-level property holds an array.
            JProperty arrayProperty = root.Properties().First(p => p.Value is JArray);
            JArray items = (JArray)arrayProperty.Value;
            // Example: the leaf path rows[0].cliente.nome loses its rows[0]. prefix and becomes
            // column cliente_nome. Two leaves that map to the same name make the JObject
            // constructor throw.
            System.Text.RegularExpressions.Regex prefix = new System.Text.RegularExpressions.Regex("^" + arrayProperty.Name + "\\[\\d+\\]\\.");
            JArray flattened = new JArray(
                items.Children<JObject>().Select(row => new JObject(
                    row.Descendants()
                        .OfType<JProperty>()
                        .Where(p => p.Value is JValue)
                        .Select(p => new JProperty(prefix.Replace(p.Value.Path, "").Replace(".", "_"), p.Value)))));
            return flattened.ToObject<DataTable>();
        }
        public string SerializeConnections() {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { connections, connectionStrings });
        }
    }
}

/*
 * Sends a named command to a remote XML web API and turns the XML reply into a DataTable of string
 * columns. The constructor fixes the endpoint, credentials, portal, key and group once. Consultar
 * checks the required settings and gathers the command's parameters into one dictionary. MontarXml
 * wraps them in the request envelope, the request is posted, and ConverterXml reads the reply.
 * Missing settings, HTTP failures, empty replies and error elements in the reply are all raised as
 * plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Services
{
    // Implementa a integração Beltaro Fendatra (Web API XML) na origem do Portal de Integração.
    // 1. Endpoint padrão: https://webapi.fendatra.com.br/1.0/api/integracao
    // 2. Autenticação (user/password) + IdPortal + Command.
    public class BeltaroFendatraService
    {
        private readonly string _endpoint;
        private readonly string _usuario;
        private readonly string _senha;
        private readonly string _portal;
        private readonly string _chave;
        private readonly string _grupo;

        /// <summary>
        /// A blank endpoint, or one containing the old host name, is replaced with the fixed
        /// default address; any other value is trimmed. Portal, key and group become empty strings
        /// when null, so Consultar's checks report them as not configured.
        /// </summary>
        public BeltaroFendatraService(string endpoint, string usuario, string senha, string portal, string chave, string grupo)
        {
            // Se o endpoint não foi configurado ou se ainda é o padrão do webapi.beltaro.com.br, usamos o endpoint do manual URI WebAPI (webapi.fendatra.com.br)
            _endpoint = string.IsNullOrWhiteSpace(endpoint) || endpoint.Contains("webapi.beltaro.com.br")
                ? "https://webapi.fendatra.com.br/1.0/api/integracao"
                : endpoint.Trim();
            // When no user or password is given, both default to "beltaro_export". The password is
            // not trimmed.
            _usuario = string.IsNullOrWhiteSpace(usuario) ? "beltaro_export" : usuario.Trim();
            _senha = string.IsNullOrWhiteSpace(senha) ? "beltaro_export" : senha;
            _portal = (portal ?? "").Trim();
            _chave = (chave ?? "").Trim();
            _grupo = (grupo ?? "").Trim();
        }

        public DataTable Consultar(string metodo, string cnpj, string timestamp, string parametrosJson)
        {
            if (string.IsNullOrWhiteSpace(_portal)) throw new Exception("Portal Beltaro não configurado.");
            if (string.IsNullOrWhiteSpace(_chave)) throw new Exception("Chave Beltaro não configurada.");
            if (string.IsNullOrWhiteSpace(metodo)) throw new Exception("Informe o método Beltaro.");

            // Keys ignore case, and the JSON properties are merged last, so a parametrosJson entry
            // such as "Chave" replaces the configured key instead of adding a second parameter.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
            // Adiciona CNPJ somente se for informado
            if (!string.IsNullOrWhiteSpace(cnpj)) dict["cnpjEmp"] = cnpj;
            
            dict["chave"] = _chave;
            // grupo is sent only for BeltaroGrupoLojas, and only when a group is configured.
            if (metodo.Equals("BeltaroGrupoLojas", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_grupo))
                dict["grupo"] = _grupo;
            if (!string.IsNullOrWhiteSpace(timestamp)) dict["timestamp"] = timestamp;

            if (!string.IsNullOrWhiteSpace(parametrosJson))
            {
                // This throws if the text is not a JSON object, for example an array. Nested
                // objects or arrays are sent as their JSON text.
                var obj = JObject.Parse(parametrosJson);
                foreach (var prop in obj.Properties())
                    dict[prop.Name] = prop.Value?.ToString() ?? "";
            }

            string xml = MontarXml(metodo, dict);
            var client = new RestClient(_endpoint);
            var request = new RestRequest("", Method.Post);
            request.AddHeader("Content-Type", "application/xml; charset=utf-8");
            request.AddStringBody(xml, DataFormat.Xml);

            // The async call is waited on, so Consultar blocks the calling thread until the reply
            // arrives.
            var response = client.ExecuteAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessful)
                throw new Exception($"Beltaro retornou HTTP {(int)response.StatusCode}: {response.Content}");

            return ConverterXml(response.Content ?? "");
        }

        /// <summary>
        /// Every attribute and text value passes through Esc, so values containing quotes,
        /// ampersands or angle brackets cannot break the envelope.
        /// </summary>
        private string MontarXml(string metodo, IDictionary<string, string> parametros)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<BeltaroFendatra>");
            sb.Append($"<Authentication user=\"{Esc(_usuario)}\" password=\"{Esc(_senha)}\" />");
            sb.Append("<ResponseFormat>xml</ResponseFormat>");
            sb.Append($"<IdPortal>{Esc(_portal)}</IdPortal>");
            sb.Append("<Command>");
            sb.Append($"<Name>{Esc(metodo)}</Name>");
            sb.Append("<Parameters>");
            foreach (var p in parametros)
                sb.Append($"<Parameter id=\"{Esc(p.Key)}\">{Esc(p.Value)}</Parameter>");
            sb.Append("</Parameters>");
            sb.Append("</Command>");
            sb.Append("</BeltaroFendatra>");
            return sb.ToString();
        }

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with XML entities, and null
        /// input is sent as an empty value.
        /// </summary>
        private static string Esc(string value) => SecurityElement.Escape(value ?? "") ?? "";

        private static DataTable ConverterXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw new Exception("A Beltaro retornou uma resposta vazia.");
            var document = XDocument.Parse(xml);
            
            // Verifica a primeira tag de erro na resposta
            var errNode = document.Descendants().FirstOrDefault(x => x.Name.LocalName.Contains("Error", StringComparison.OrdinalIgnoreCase));
            // Any element whose local name contains "Error" in any case matches, such as
            // ErrorMessage. Only the first match in document order is checked. If its text is
            // blank, parsing goes on, even when a later error element has text.
            if (errNode != null && !string.IsNullOrWhiteSpace(errNode.Value)) throw new Exception(errNode.Value.Trim());

            // Rows are elements named the same, occurring more than once, that have children; when
            // several names repeat, the most frequent wins. For example, three Loja elements under
            // Lojas give three rows. With no repeats, the first element whose children are all
            // leaves becomes a single row.
            var candidates = document.Descendants().Where(x => x.Elements().Any()).ToList();
            var repetidos = candidates
                .GroupBy(x => x.Name.LocalName)
                .Where(g => g.Count() > 1 && g.Any(x => x.Elements().Any()))
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            var rows = repetidos != null
                ? repetidos.ToList()
                : candidates.Where(x => x.Elements().All(c => !c.Elements().Any())).Take(1).ToList();
            // An empty table named Beltaro, with no columns, is returned.
            if (rows.Count == 0) return new DataTable("Beltaro");

            var dt = new DataTable("Beltaro");
            // Columns are the union of child names across all rows, in first-seen order. A row
            // lacking a child keeps DBNull in that column. A name repeated within one row keeps
            // its last value.
            var columns = rows.SelectMany(x => x.Elements()).Select(x => x.Name.LocalName).Distinct();
            foreach (var column in columns) dt.Columns.Add(column, typeof(string));
            foreach (var row in rows)
            {
                var r = dt.NewRow();
                foreach (var child in row.Elements())
                    if (dt.Columns.Contains(child.Name.LocalName)) r[child.Name.LocalName] = child.Value;
                dt.Rows.Add(r);
            }
            return dt;
        }
    }
}

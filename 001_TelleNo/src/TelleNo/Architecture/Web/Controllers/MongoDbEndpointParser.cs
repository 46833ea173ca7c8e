using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.DataAccess.ConnectionParameters;
using MongoDB.Driver;

namespace TelleNo.Architecture.Web.Controllers {
    internal static class MongoDbEndpointParser {
        private const int DefaultPort = 27017;

        public static (string Host, int Port) Parse(string endpoint) {
            string value = (endpoint ?? string.Empty).Trim();
            if (value.Length == 0) {
                throw new ArgumentException("Informe o servidor do MongoDB.", nameof(endpoint));
            }

            string connectionString = value.Contains("://", StringComparison.Ordinal)
                ? value
                : "mongodb://" + value;

            if (!Uri.TryCreate(connectionString, UriKind.Absolute, out Uri uri) || !string.Equals(uri.Scheme, "mongodb", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(uri.Host)) {
                throw new FormatException("Servidor MongoDB inválido. Use host:porta ou mongodb://host:porta.");
            }

            int port = uri.IsDefaultPort || uri.Port <= 0 ? DefaultPort : uri.Port;
            return (uri.Host, port);
        }

        /// <summary>
        /// A blank username means no authentication info at all. A null password is sent as an
        /// empty string, and a blank authentication database is passed as null.
        /// </summary>
        public static MongoDBConnectionParameters CreateConnectionParameters(string endpoint, string username, string password, string authenticationDatabase) {
            var parsed = Parse(endpoint);
            MongoDBAuthenticationInfo authenticationInfo = null;
            if (!string.IsNullOrWhiteSpace(username)) {
                authenticationInfo = new MongoDBPasswordAuthenticationInfo(
                    username.Trim(),
                    password ?? string.Empty,
                    string.IsNullOrWhiteSpace(authenticationDatabase) ? null : authenticationDatabase.Trim());
            }

            return new MongoDBConnectionParameters(parsed.Host, false, parsed.Port, authenticationInfo);
        }

        /// <summary>
        /// A specific collection name returns immediately without contacting the server. Only an
        /// empty name or "*" triggers a live listing.
        /// </summary>
        public static IReadOnlyList<string> ResolveCollectionNames(string endpoint, string username, string password, string authenticationDatabase, string databaseName, string collectionName) {
            string requestedCollection = (collectionName ?? string.Empty).Trim();
            if (requestedCollection.Length > 0 && requestedCollection != "*") {
                return new[] { requestedCollection };
            }

            var parsed = Parse(endpoint);
            MongoClientSettings settings = new MongoClientSettings {
                Server = new MongoServerAddress(parsed.Host, parsed.Port)
            };
            // When no authentication database is given, the credential is checked against the
            // target database itself.
            if (!string.IsNullOrWhiteSpace(username)) {
                settings.Credential = MongoCredential.CreateCredential(
                    string.IsNullOrWhiteSpace(authenticationDatabase) ? databaseName : authenticationDatabase.Trim(),
                    username.Trim(),
                    password ?? string.Empty);
            }

            MongoClient client = new MongoClient(settings);
            IMongoDatabase database = client.GetDatabase(databaseName);
            using var cursor = database.ListCollectionNames();
            // Drops blank names and "system." collections, removes exact duplicates, then sorts
            // case-insensitively for display.
            return cursor.ToList()
                .Where(name => !string.IsNullOrWhiteSpace(name) && !name.StartsWith("system.", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}

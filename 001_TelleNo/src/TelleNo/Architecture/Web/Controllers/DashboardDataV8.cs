/*
 * Loads a dashboard data source into a DataTable and then slices it into grouped, aggregated rows
 * for one dashboard item. Load first checks a static five-minute cache. On a miss it takes a
 * per-key lock and looks up the named connection in a "conexoes" table, trying several stores in
 * turn. It then either uses the source's SQL or builds a SELECT from its tables and relations, and
 * inlines the parameters as quoted literals. It runs the query through the controller, adds
 * row-level calculated columns and caches the table. Slice groups the rows by dimension values,
 * optionally bucketed by date interval, computes each measure, sorts the rows and applies a top-N
 * limit. The cache and lock maps are static and guarded by one gate, while the connection
 * diagnostics and filtered-only flag belong to each instance and are written by
 * LoadConexoesTableV8 just before ResolveConnectionV8 reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.DataAccess.Sql;
using DevExpress.DashboardCommon;

using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// The static cache is shared by every instance. The two lookup fields below are written and
    /// read by each connection resolution without any locking.
    /// </summary>
    public sealed class DashboardDataV8
    {
        /// <summary>
        /// Every database call and value-reading helper in this class goes through this controller.
        /// </summary>
        private readonly BaseController _controller;
        /// <summary>
        /// Maps each cache key to its UTC expiry and table. A hit returns the stored DataTable
        /// reference itself, so every caller that gets a hit shares one table object.
        /// </summary>
        private static readonly Dictionary<string, (DateTime Expires, DataTable Table)> CacheV8 =
            new Dictionary<string, (DateTime, DataTable)>();
        /// <summary>
        /// Holds one lock object per cache key. Concurrent loads of the same key wait for a single
        /// query, while loads of different keys run in parallel.
        /// </summary>
        private static readonly Dictionary<string, object> LoadLocksV8 =
            new Dictionary<string, object>();
        /// <summary>
        /// Guards both dictionaries. It is held only for dictionary access and never while a query
        /// runs.
        /// </summary>
        private static readonly object CacheGateV8 = new object();
        private static readonly TimeSpan CacheLifetimeV8 = TimeSpan.FromMinutes(5d);
        /// <summary>
        /// Replaced by a fresh list on each LoadConexoesTableV8 call. ResolveConnectionV8 then
        /// appends its own match summary to the same list.
        /// </summary>
        private List<string> _lastConnectionDiagnosticsV8;
        /// <summary>
        /// True when the conexoes rows came from the query filtered by name and company, so
        /// ResolveConnectionV8 uses them without filtering again.
        /// </summary>
        private bool _lastConexoesFilteredOnlyV8;

        public DashboardDataV8(BaseController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// A null or empty key drops every cached table and every load lock. Any other key removes
        /// only that entry, and a missing key is ignored.
        /// </summary>
        public static void InvalidateV8(string key = null)
        {
            lock (CacheGateV8)
            {
                if (string.IsNullOrEmpty(key))
                {
                    CacheV8.Clear();
                    LoadLocksV8.Clear();
                }
                else
                {
                    CacheV8.Remove(key);
                    LoadLocksV8.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns null on a miss or on an expired entry. An expired entry is removed here on read;
        /// apart from the size check in ToCacheV8, nothing else prunes the cache.
        /// </summary>
        private static DataTable FromCacheV8(string key)
        {
            lock (CacheGateV8)
            {
                if (!CacheV8.TryGetValue(key, out var cached))
                {
                    return null;
                }

                if (cached.Expires < DateTime.UtcNow)
                {
                    CacheV8.Remove(key);
                    return null;
                }

                return cached.Table;
            }
        }

        /// <summary>
        /// Once the cache holds 25 entries, the next store empties it before adding, so it never
        /// exceeds 25. For example, with 25 entries, storing a 26th key leaves exactly one entry.
        /// Overwriting an existing key also clears the cache at that size.
        /// </summary>
        private static void ToCacheV8(string key, DataTable table)
        {
            lock (CacheGateV8)
            {
                if (CacheV8.Count > 24)
                {
                    CacheV8.Clear();
                }

                CacheV8[key] = (DateTime.UtcNow.Add(CacheLifetimeV8), table);
            }
        }

        /// <summary>
        /// Uses double-checked locking: an unlocked cache probe, then a second probe under the
        /// key's lock, and only then the query. cacheKey must not be null, because dictionary
        /// lookups throw on a null key.
        /// </summary>
        public DataTable Load(
            DashboardModelV8 model,
            DashboardDataSourceV8 source,
            string cacheKey,
            List<string> warnings,
            IReadOnlyDictionary<string, string> parameterOverrides = null)
        {
            // The common hit path never waits on a load running for the same key.
            var cached = FromCacheV8(cacheKey);
            if (cached != null)
            {
                return cached;
            }

            var loadLock = GetLoadLockV8(cacheKey);
            lock (loadLock)
            {
            // Another thread may have held this lock, run the query and cached the table while
            // this one was waiting.
            cached = FromCacheV8(cacheKey);
            if (cached != null)
            {
                return cached;
            }

            // An empty connection string means no row was found or the row had an unrecognised
            // type and no stored string. Both cases are reported as a missing connection.
            var (connection, type) = ResolveConnectionV8(source.Connection);
            if (string.IsNullOrWhiteSpace(connection))
            {
                throw new InvalidOperationException("Conexão '" + source.Connection + "' não encontrada no cadastro.");
            }

            // Parameters are resolved once so that the query text and the calculated fields see
            // the same values.
            var parameters = ResolveParametersV8(model, parameterOverrides);
            // Explicit SQL always wins. The built SELECT is empty when the source has no tables,
            // which triggers the error below.
            var sql = string.IsNullOrWhiteSpace(source.Sql)
                ? BuildSelectQuerySqlV8(source, type)
                : source.Sql;
            if (string.IsNullOrWhiteSpace(sql))
            {
                throw new InvalidOperationException("A consulta da fonte de dados não pôde ser traduzida pela V8.");
            }

            // Parameter markers are inlined first, and then the whole text goes through
            // _controller.repc with empty arguments.
            var sqlEfetivo = _controller.repc(ApplyParametersV8(sql, parameters), "", "", "", "", "");
            var dt = _controller.ExecutaSQLDataTable(
                sqlEfetivo,
                connection,
                type,
                "",
                "",
                source.CommandTimeout);

            // Only a null result is rejected. A table with zero rows continues and is cached like
            // any other.
            if (dt == null)
            {
                throw new InvalidOperationException("A consulta não retornou dados (0 linhas).");
            }

            // Calculated columns are added before caching, so later cache hits already contain
            // them.
            ApplyCalculatedFieldsV8(dt, source, parameters, warnings);
            ToCacheV8(cacheKey, dt);
            return dt;
            }
        }

        /// <summary>
        /// Builds SELECT text from the source's tables and relations, with each table aliased t
        /// followed by its position. For example, tables A and B with a relation of type
        /// "LeftOuter" from A.id to B.aid give SELECT t0.*, t1.* FROM "A" t0 LEFT JOIN "B" t1 ON
        /// t0."id" = t1."aid".
        /// </summary>
        private static string BuildSelectQuerySqlV8(DashboardDataSourceV8 source, string type)
        {
            if (source.SelectTables.Count == 0)
            {
                return string.Empty;
            }

            // Any type containing "mysql" in any case gets backticks. Every other type gets double
            // quotes.
            var mysql = (type ?? string.Empty).Contains("mysql", StringComparison.OrdinalIgnoreCase);
            // Quotes each dotted part separately and doubles any embedded quote character. For
            // example, s.tbl becomes "s"."tbl" and a"b becomes "a""b". A null or empty name yields
            // an empty string.
            string Quote(string identifier)
            {
                var marker = mysql ? "`" : "\"";
                return string.Join(".", (identifier ?? string.Empty)
                    .Split('.', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => marker + part.Replace(marker, marker + marker, StringComparison.Ordinal) + marker));
            }
            string TableReference(DashboardSelectTableV8 table)
                => string.IsNullOrWhiteSpace(table.Schema)
                    ? Quote(table.Name)
                    : Quote(table.Schema) + "." + Quote(table.Name);

            // Two tables whose names differ only in case make ToDictionary throw, because names
            // are keys here, compared ignoring case.
            var aliases = source.SelectTables
                .Select((table, index) => new { table.Name, Alias = "t" + index })
                .ToDictionary(entry => entry.Name, entry => entry.Alias, StringComparer.OrdinalIgnoreCase);
            var sql = new StringBuilder("SELECT ");
            sql.Append(string.Join(", ", aliases.Values.Select(alias => alias + ".*")));
            // The first listed table is always the FROM root, whatever the relations say.
            sql.Append(" FROM ").Append(TableReference(source.SelectTables[0])).Append(" t0");
            var joined = new HashSet<string>(new[] { source.SelectTables[0].Name }, StringComparer.OrdinalIgnoreCase);

            // A relation whose parent is not yet in the FROM clause waits for a later round, so
            // the ON clause names only aliases already joined.
            var pending = source.SelectRelations.ToList();
            // Repeats rounds until a round adds no join. For example, with root A and relations
            // listed as B→C then A→B, round one skips B→C and joins B. Round two joins C, and
            // round three adds nothing, so the loop stops.
            for (var added = true; added;)
            {
                added = false;
                // Iterates a snapshot because pending shrinks inside the loop. Items after a
                // successful join can still use the newly joined table in the same round.
                foreach (var relation in pending.ToList())
                {
                    var table = source.SelectTables.FirstOrDefault(candidate =>
                        string.Equals(candidate.Name, relation.Nested, StringComparison.OrdinalIgnoreCase));
                    // Relations naming an unknown table, having no keys, or whose parent is never
                    // joined are skipped silently. Their
                    // nested table then falls through to the CROSS JOIN loop.
                    if (table == null || !joined.Contains(relation.Parent) || !aliases.TryGetValue(relation.Parent, out var parentAlias) ||
                        !aliases.TryGetValue(relation.Nested, out var nestedAlias) || relation.Keys.Count == 0)
                    {
                        continue;
                    }

                    // A relation type containing "Left" in any case becomes a LEFT JOIN. Every
                    // other type becomes an INNER JOIN.
                    var joinType = relation.Type.Contains("Left", StringComparison.OrdinalIgnoreCase)
                        ? " LEFT JOIN "
                        : " INNER JOIN ";
                    sql.Append(joinType).Append(TableReference(table)).Append(' ').Append(nestedAlias).Append(" ON ");
                    // Multiple key pairs are combined with AND, always in the direction parent
                    // alias then nested alias.
                    sql.Append(string.Join(" AND ", relation.Keys.Select(key =>
                        parentAlias + "." + Quote(key.Parent) + " = " + nestedAlias + "." + Quote(key.Nested))));
                    joined.Add(table.Name);
                    pending.Remove(relation);
                    added = true;
                }
            }

            // Every table that no relation reached is cross joined under its positional alias.
            foreach (var table in source.SelectTables.Where(table => !joined.Contains(table.Name)))
            {
                sql.Append(" CROSS JOIN ").Append(TableReference(table)).Append(' ').Append(aliases[table.Name]);
            }

            return sql.ToString();
        }

        /// <summary>
        /// Creates the lock on demand under the gate, so two threads asking for the same key always
        /// receive the same object.
        /// </summary>
        private static object GetLoadLockV8(string key)
        {
            lock (CacheGateV8)
            {
                if (!LoadLocksV8.TryGetValue(key, out var loadLock))
                {
                    loadLock = new object();
                    LoadLocksV8[key] = loadLock;
                }

                return loadLock;
            }
        }

        /// <summary>
        /// Reads the login and company from ContextManager and trims the company and the requested
        /// name before matching. Null context values count as empty.
        /// </summary>
        private (string Connection, string Type) ResolveConnectionV8(string name)
        {
            var login = ContextManager.GetValue("login") ?? string.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? string.Empty;

            var nameTrimmed = (name ?? string.Empty).Trim();
            var empresaTrimmed = empresa.Trim();

            var connectionTable = LoadConexoesTableV8(nameTrimmed, empresaTrimmed);
            if (connectionTable == null || connectionTable.Rows.Count == 0)
            {
                return (string.Empty, string.Empty);
            }

            // When the full table was returned, rows are matched here by trimmed, case-insensitive
            // name and company. These are rows the exact SQL equality in LoadConexoesTableV8 did
            // not return.
            var candidates = _lastConexoesFilteredOnlyV8
                ? connectionTable.AsEnumerable().ToList()
                : connectionTable.AsEnumerable()
                    .Where(candidate => string.Equals(
                        _controller.snull(candidate["nome"], "").Trim(), nameTrimmed, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(_controller.snull(candidate["empresa"], "").Trim(), empresaTrimmed, StringComparison.OrdinalIgnoreCase))
                    .ToList();

            (_lastConnectionDiagnosticsV8 ??= new List<string>())
                .Add($"tabela_veio_filtrada={_lastConexoesFilteredOnlyV8} linhas={connectionTable.Rows.Count} candidatos={candidates.Count}");
            // The match summary and any "no match" note are added to the diagnostics list before
            // returning.
            if (candidates.Count == 0)
            {
                (_lastConnectionDiagnosticsV8 ??= new List<string>()).Add($"sem match nome='{nameTrimmed}' empresa='{empresaTrimmed}'");
                return (string.Empty, string.Empty);
            }

            // Picks a row by priority: first a row whose usuario equals the login ignoring case,
            // then a row with a blank usuario, then the first candidate. For example, with rows
            // for usuario "ana", blank and "bob", login "BOB" picks the "bob" row and login "carl"
            // picks the blank row.
            var row = candidates.FirstOrDefault(candidate =>
                    string.Equals(_controller.snull(candidate["usuario"], "").Trim(), login.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(candidate =>
                    string.IsNullOrWhiteSpace(_controller.snull(candidate["usuario"], "")))
                ?? candidates[0];

            return BuildConnectionV8(row);
        }

        /// <summary>
        /// Reads every credential column through _controller.decifrar. A stored cstring takes
        /// precedence; only without one is the string assembled from its parts according to tipo.
        /// </summary>
        private (string Connection, string Type) BuildConnectionV8(DataRow row)
        {
            var type = _controller.snull(row["tipo"], "").Trim();
            var tipoNorm = type.ToLowerInvariant();
            // Line breaks in a stored string are flattened to spaces so that the string stays on
            // one line.
            var cString = _controller.decifrar(_controller.snull(row["cstring"], ""), false, false, "")
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
            var senha = _controller.decifrar(_controller.snull(row["senha"], ""), false, false, "");
            var login = _controller.decifrar(_controller.snull(row["login"], ""), false, false, "");
            var servidor = _controller.decifrar(_controller.snull(row["servidor"], ""), false, false, "");
            var datasource = _controller.decifrar(_controller.snull(row["datasource"], ""), false, false, "");
            var parameters = _controller.snull(row["parameters"], "").Trim();

            if (!string.IsNullOrWhiteSpace(cString))
            {
                // The #senha# and #login# placeholders are replaced, ignoring case, before the
                // XpoProvider segment is stripped.
                cString = cString.Replace("#senha#", senha, StringComparison.OrdinalIgnoreCase)
                                 .Replace("#login#", login, StringComparison.OrdinalIgnoreCase);
                cString = StripXpoProviderV8(cString);
                return (cString, type);
            }

            string connection;
            // The switch compares the lowercased type, but the returned type keeps its original
            // casing and spacing as trimmed. An unknown type yields an empty string, which Load
            // reports as a missing connection.
            switch (tipoNorm)
            {
                case "sqlite":
                    connection = "Data Source=" + servidor;
                    break;
                case "sql":
                case "sqlclient":
                    connection = BuildSqlServerConnectionV8(servidor, datasource, login, senha);
                    break;
                case "mysql":
                    connection = BuildMySqlConnectionV8(servidor, datasource, login, senha);
                    break;
                case "postgre":
                case "postgres":
                case "postgresql":
                    connection = BuildPostgreConnectionV8(servidor, datasource, login, senha);
                    break;
                case "oracle":
                    connection = $"Data Source={servidor};User ID={login};Password={senha}";
                    break;
                case "firebird":
                    connection = BuildFirebirdConnectionV8(servidor, datasource, login, senha);
                    break;
                default:
                    connection = string.Empty;
                    break;
            }

            // Joins the extra parameters with exactly one semicolon. For example, "A=1;" plus
            // ";B=2" gives "A=1;B=2".
            if (!string.IsNullOrWhiteSpace(connection) && !string.IsNullOrWhiteSpace(parameters))
            {
                connection = connection.TrimEnd(';') + ";" + parameters.TrimStart(';');
            }

            return (connection, type);
        }

        /// <summary>
        /// When no XpoProvider is present, only leading '@' characters are removed. When
        /// XpoProvider is followed by ';', everything up to and including that ';' is dropped:
        /// "a=1;XpoProvider=x;b=2" becomes "b=2". When nothing follows it, only the text before it
        /// is kept: "a=1;XpoProvider=x" becomes "a=1".
        /// </summary>
        private static string StripXpoProviderV8(string cstring)
        {
            int provider = cstring.IndexOf("XpoProvider", StringComparison.OrdinalIgnoreCase);
            if (provider < 0)
            {
                return cstring.TrimStart('@');
            }

            int semi = cstring.IndexOf(';', provider);
            return semi < 0
                ? cstring.Substring(0, provider).TrimEnd(';', ' ')
                : cstring.Substring(semi + 1).TrimStart(';', ' ').TrimStart('@');
        }

        /// <summary>
        /// A blank login switches to integrated Windows authentication. Otherwise SQL
        /// authentication is used with the given login and password.
        /// </summary>
        private static string BuildSqlServerConnectionV8(string servidor, string datasource, string login, string senha)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                return $"Data Source={servidor};Initial Catalog={datasource};Integrated Security=True;TrustServerCertificate=True";
            }

            return $"Data Source={servidor};Initial Catalog={datasource};User ID={login};Password={senha};TrustServerCertificate=True";
        }

        /// <summary>
        /// Splits a trailing numeric port off the server. "host:3307" becomes host with port 3307,
        /// and a bare "host" gets 3306. A colon at position 0 or a non-numeric suffix leaves the
        /// server untouched.
        /// </summary>
        private static string BuildMySqlConnectionV8(string servidor, string datasource, string login, string senha)
        {
            var server = servidor;
            var port = "3306";
            var portIndex = server.LastIndexOf(':');
            if (portIndex > 0 && int.TryParse(server.Substring(portIndex + 1), out _))
            {
                port = server.Substring(portIndex + 1);
                server = server.Substring(0, portIndex);
            }

            return $"Server={server};Port={port};Database={datasource};User ID={login};Password={senha};AllowPublicKeyRetrieval=True;SslMode=None";
        }

        /// <summary>
        /// Uses the same trailing-port split as MySQL, with 5432 as the default port.
        /// </summary>
        private static string BuildPostgreConnectionV8(string servidor, string datasource, string login, string senha)
        {
            var server = servidor;
            var port = "5432";
            var portIndex = server.LastIndexOf(':');
            if (portIndex > 0 && int.TryParse(server.Substring(portIndex + 1), out _))
            {
                port = server.Substring(portIndex + 1);
                server = server.Substring(0, portIndex);
            }

            return $"Host={server};Port={port};Database={datasource};Username={login};Password={senha}";
        }

        /// <summary>
        /// Uses the same trailing-port split, with 3050 as the default port.
        /// </summary>
        private static string BuildFirebirdConnectionV8(string servidor, string datasource, string login, string senha)
        {
            var server = servidor;
            var port = "3050";
            var portIndex = server.LastIndexOf(':');
            if (portIndex > 0 && int.TryParse(server.Substring(portIndex + 1), out _))
            {
                port = server.Substring(portIndex + 1);
                server = server.Substring(0, portIndex);
            }

            return $"DataSource={server};Port={port};Database={datasource};User ID={login};Password={senha}";
        }

        /// <summary>
        /// Tries candidate stores in order: the controller's own connection, then Conexoes.db
        /// beside or under the current directory, then one relative to the application base
        /// directory. Duplicate strings, compared ignoring case, are tried once. In each store it
        /// runs the filtered query and then the full table. The first non-empty result wins and
        /// sets the filtered-only flag. Null means every store returned nothing.
        /// </summary>
        private DataTable LoadConexoesTableV8(string name, string empresa)
        {
            var diagnostics = new List<string>();
            _lastConnectionDiagnosticsV8 = diagnostics;
            var escapedName = EscapeSqlV8(name);
            var escapedEmpresa = EscapeSqlV8(empresa);
            var query = "Select * from conexoes";

            var connections = new List<string>
            {
                _controller.fconexaocon(),
            };
            var currentDir = Directory.GetCurrentDirectory();
            // The literal "Data Source =" with a space before '=' is exactly what
            // TryGetSqliteFileV8 searches for to report the file path.
            connections.Add("Data Source =" + Path.GetFullPath(Path.Combine(currentDir, "..", "BIWebIAdb", "Conexoes.db")) + ";");
            connections.Add("Data Source =" + Path.GetFullPath(Path.Combine(currentDir, "BIWebIAdb", "Conexoes.db")) + ";");
            connections.Add("Data Source =" + Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "BIWebIAdb", "Conexoes.db")) + ";");

            foreach (var connection in connections.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var sqliteFile = TryGetSqliteFileV8(connection);
                var sqliteInfo = $"file={sqliteFile ?? "?"} existe={(sqliteFile != null && File.Exists(sqliteFile))}";

                // Single quotes in the name and company are doubled by EscapeSqlV8 before they are
                // placed in this literal.
                var sqlEfetivo = $"Select * from conexoes where nome='{escapedName}' and empresa='{escapedEmpresa}'";
                var filtered = _controller.ExecutaSQLDataTable(sqlEfetivo, connection, "sqlite", "", "", 0);
                diagnostics.Add($"conn='{connection}' {sqliteInfo} filtered => {(filtered == null ? "null" : $"linhas={filtered.Rows.Count}")}");
                if (filtered != null && filtered.Rows.Count > 0)
                {
                    _lastConexoesFilteredOnlyV8 = true;
                    return filtered;
                }

                var full = _controller.ExecutaSQLDataTable(query, connection, "sqlite", "", "", 0);
                diagnostics.Add($"conn='{connection}' {sqliteInfo} full => {(full == null ? "null" : $"linhas={full.Rows.Count}")}");
                if (full != null && full.Rows.Count > 0)
                {
                    _lastConexoesFilteredOnlyV8 = false;
                    return full;
                }
            }

            return null;
        }

        private static string EscapeSqlV8(string value)
        {
            return (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the path after the marker, without trailing semicolons or spaces. For example,
        /// "Data Source =C:\db\Conexoes.db;" gives "C:\db\Conexoes.db". The match ignores case but
        /// not spacing, so "Data Source=" returns null.
        /// </summary>
        private static string TryGetSqliteFileV8(string connectionString)
        {
            var marker = "Data Source =";
            var index = connectionString.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }

            var filePath = connectionString.Substring(index + marker.Length).Trim();
            return filePath.TrimEnd(';').Trim();
        }

        /// <summary>
        /// Model parameter values go through _controller.repc. An override replaces only a name the
        /// model already defines; unknown names are ignored and a null override becomes an empty
        /// string. Afterwards data1, data2, login and grupousuario are filled from the context only
        /// if the model lacks them, so overrides can never set those four unless the model declares
        /// them.
        /// </summary>
        private Dictionary<string, object> ResolveParametersV8(DashboardModelV8 model, IReadOnlyDictionary<string, string> parameterOverrides)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in model.Parameters)
            {
                parameters[parameter.Name] = _controller.repc(parameter.Value ?? string.Empty, "", "", "", "", "");
            }

            if (parameterOverrides != null)
            {
                foreach (var (name, value) in parameterOverrides)
                {
                    if (parameters.ContainsKey(name))
                    {
                        parameters[name] = value ?? string.Empty;
                    }
                }
            }

            // A pick value takes precedence over the dt value. Both absent gives an empty string.
            var date1 = ContextManager.GetValue("pick1") ?? ContextManager.GetValue("dt1") ?? string.Empty;
            var date2 = ContextManager.GetValue("pick2") ?? ContextManager.GetValue("dt2") ?? string.Empty;
            if (!parameters.ContainsKey("data1")) parameters["data1"] = date1;
            if (!parameters.ContainsKey("data2")) parameters["data2"] = date2;
            if (!parameters.ContainsKey("login")) parameters["login"] = ContextManager.GetValue("login") ?? string.Empty;
            if (!parameters.ContainsKey("grupousuario")) parameters["grupousuario"] = ContextManager.GetValue("grupousuario") ?? string.Empty;

            return parameters;
        }

        private static string ApplyParametersV8(string sql, Dictionary<string, object> parameters)
        {
            var sqlEfetivo = sql;
            var literals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in parameters.OrderByDescending(entry => entry.Key.Length))
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                var literal = "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
                literals[name] = literal;
            }

            // All markers are replaced in a single pass, so inserted literals are not scanned again.
            var pattern = "[@?](" + string.Join("|", parameters.Keys.OrderByDescending(key => key.Length).Select(Regex.Escape)) + ")";
            // Name matching ignores case, in line with the parameter dictionary's comparer. With
            // no parameters at all, the pattern matches a lone '@' or '?' with an empty name,
            // whose lookup fails, so the text stays unchanged.
            sqlEfetivo = Regex.Replace(
                sqlEfetivo,
                pattern,
                match => literals.TryGetValue(match.Groups[1].Value, out var found) ? found : match.Value,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            return sqlEfetivo;
        }

        /// <summary>
        /// Adds only non-aggregated calculated fields as row columns. A field that fails to parse
        /// is skipped and becomes a warning.
        /// </summary>
        private void ApplyCalculatedFieldsV8(
            DataTable table,
            DashboardDataSourceV8 source,
            Dictionary<string, object> parameters,
            List<string> warnings)
        {
            var rowFields = new List<(DashboardCalculatedFieldV8 Field, ExpressionNodeV8 Expression)>();
            foreach (var field in source.CalculatedFields)
            {
                if (field.Aggregated)
                {
                    continue;
                }

                try
                {
                    rowFields.Add((field, DashboardExpressionV8.Parse(field.Expression)));
                }
                catch (Exception ex)
                {
                    warnings.Add("Campo calculado '" + field.Name + "': " + ex.Message);
                }
            }

            if (rowFields.Count == 0)
            {
                return;
            }

            // A missing column is added as object. An existing column keeps its type, so a value
            // it cannot hold throws and the cell becomes DBNull.
            foreach (var (field, _) in rowFields)
            {
                if (!table.Columns.Contains(field.Name))
                {
                    table.Columns.Add(field.Name, typeof(object));
                }
            }

            // One context is reused for every row by resetting Row. Fields are written in listed
            // order, so a later field can read an earlier field's value in the same row.
            var context = new RowContextV8(parameters);
            foreach (DataRow row in table.Rows)
            {
                context.Row = row;
                foreach (var (field, expression) in rowFields)
                {
                    try
                    {
                        row[field.Name] = expression.Evaluate(context) ?? (object)DBNull.Value;
                    }
                    catch
                    {
                        // Any evaluation error, including use of an aggregate in a row field,
                        // blanks only that cell without a warning.
                        row[field.Name] = DBNull.Value;
                    }
                }
            }

            // Clears the Modified state these writes leave on each row, so the table is cached
            // without pending changes.
            table.AcceptChanges();
        }

        /// <summary>
        /// Uses the parameters the caller passes in; it does not resolve them itself. Blank
        /// captions fall back to the field name, and a blank summary falls back to Sum.
        /// </summary>
        public DashboardSliceResultV8 Slice(
            DataTable table,
            DashboardItemV8 item,
            List<DashboardDataItemV8> dimensions,
            List<DashboardDataItemV8> measures,
            DashboardDataSourceV8 source,
            Dictionary<string, object> parameters,
            List<string> warnings)
        {
            var result = new DashboardSliceResultV8
            {
                Item = item.Id,
                Dimensions = dimensions.Select(dimension => new DashboardSliceFieldV8
                {
                    Id = dimension.Id,
                    Field = dimension.Field,
                    Caption = string.IsNullOrWhiteSpace(dimension.Caption) ? dimension.Field : dimension.Caption
                }).ToList(),
                Measures = measures.Select(measure => new DashboardSliceFieldV8
                {
                    Id = measure.Id,
                    Field = measure.Field,
                    Caption = string.IsNullOrWhiteSpace(measure.Caption) ? measure.Field : measure.Caption,
                    Summary = string.IsNullOrWhiteSpace(measure.Summary) ? "Sum" : measure.Summary,
                    Format = measure.Format,
                    Calculation = measure.Calculation
                }).ToList()
            };

            // Aggregated calculated fields are matched to measures by measure.Field, ignoring
            // case. A field that fails to parse is not registered, so its measure falls back to
            // AggregateV8 on a column of that name.
            var calculated = new Dictionary<string, ExpressionNodeV8>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in source.CalculatedFields.Where(field => field.Aggregated))
            {
                try
                {
                    calculated[field.Name] = DashboardExpressionV8.Parse(field.Expression);
                }
                catch (Exception ex)
                {
                    warnings.Add("Campo calculado '" + field.Name + "': " + ex.Message);
                }
            }

            var groups = new Dictionary<string, List<DataRow>>(StringComparer.Ordinal);
            var groupValues = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            foreach (DataRow row in table.Rows)
            {
                var keyValues = new List<object>();
                foreach (var dimension in dimensions)
                {
                    keyValues.Add(GroupValueV8(ReadValueV8(table, row, dimension.Field), dimension.DateTimeGroupInterval));
                }

                // Joins the invariant-culture text of each key part with the unit separator
                // character. For example, North and 7 give "North" + U+001F + "7". Values that
                // render alike, such as 1 and "1", fall into one group, and null and an empty
                // string also share a group.
                var key = string.Join('\u001F', keyValues.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty));
                if (!groups.TryGetValue(key, out var rows))
                {
                    rows = new List<DataRow>();
                    groups[key] = rows;
                    groupValues[key] = keyValues;
                }

                rows.Add(row);
            }

            foreach (var (key, rows) in groups)
            {
                // The displayed key uses the current culture while grouping used the invariant
                // one. A decimal 1.5 therefore groups as "1.5" but may display as "1,5".
                var row = new DashboardSliceRowV8
                {
                    Key = groupValues[key].Select(value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).ToList()
                };

                foreach (var measure in measures)
                {
                    object value;
                    if (calculated.TryGetValue(measure.Field, out var expression))
                    {
                        // Creates a fresh context for each group and measure, so that aggregates
                        // see only this group's rows.
                        var context = new GroupContextV8(table, rows, parameters);
                        try
                        {
                            value = expression.Evaluate(context);
                        }
                        catch
                        {
                            value = null;
                        }
                    }
                    else
                    {
                        value = AggregateV8(table, rows, measure.Field, string.IsNullOrWhiteSpace(measure.Summary) ? "Sum" : measure.Summary);
                    }

                    // Every measure value is converted to decimal?. A non-numeric result, such as
                    // text from an expression, is stored as null.
                    row.Values.Add(ToDecimalV8(value));
                }

                result.Rows.Add(row);
            }

            // Sorts by the first measure descending. Nullable.Compare ranks null below every
            // number, so null rows end up last. With no measures, rows sort by their joined key
            // text ascending, ignoring case.
            if (result.Measures.Count > 0)
            {
                result.Rows.Sort((left, right) => Nullable.Compare(right.Values[0], left.Values[0]));
            }
            else
            {
                result.Rows.Sort((left, right) => string.Compare(string.Join('|', left.Key), string.Join('|', right.Key), StringComparison.CurrentCultureIgnoreCase));
            }

            // Only the first dimension with top-N enabled and a positive count applies, and only
            // when there are more rows than that count. For example, 10 rows with a count of 3
            // keep three rows. They are re-sorted by TopNMeasure when it matches a measure Id;
            // otherwise the order above is kept.
            var topDimension = dimensions.FirstOrDefault(dimension => dimension.TopNEnabled && dimension.TopNCount > 0);
            if (topDimension != null && result.Rows.Count > topDimension.TopNCount)
            {
                var measureIndex = measures.FindIndex(measure => string.Equals(measure.Id, topDimension.TopNMeasure, StringComparison.OrdinalIgnoreCase));
                if (measureIndex >= 0)
                {
                    result.Rows.Sort((left, right) =>
                        Nullable.Compare(right.Values.ElementAtOrDefault(measureIndex), left.Values.ElementAtOrDefault(measureIndex)));
                }

                var retained = result.Rows.Take(topDimension.TopNCount).ToList();
                result.Rows.Clear();
                result.Rows.AddRange(retained);
            }

            // Counts every input row, not just the rows kept after top-N trimming.
            result.SourceRows = table.Rows.Count;
            return result;
        }

        /// <summary>
        /// Decimals pass through unchanged. Any other value is parsed from its invariant text with
        /// NumberStyles.Any: "1,234.5" gives 1234.5. Text such as "abc", a bool or a DateTime gives
        /// null, and so does 1e30, which overflows decimal.
        /// </summary>
        private static decimal? ToDecimalV8(object value)
        {
            if (value is null || value is DBNull)
            {
                return null;
            }

            if (value is decimal number)
            {
                return number;
            }

            return decimal.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Blank or unknown field names and DBNull all come back as null, so callers test a single
        /// case.
        /// </summary>
        public static object ReadValueV8(DataTable table, DataRow row, string field)
        {
            if (string.IsNullOrWhiteSpace(field) || !table.Columns.Contains(field))
            {
                return null;
            }

            var value = row[field];
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// Null stays null, and a blank interval returns the raw value. Non-DateTime values are
        /// parsed with the current culture and returned unchanged if parsing fails. Interval names
        /// match case-sensitively, and unknown names fall back to dd/MM/yyyy. As examples, month 8
        /// gives "T3" for Quarter, and day 15 gives 3 for WeekOfMonth. Month and weekday names and
        /// the week-of-year rule always follow pt-BR, whatever the current culture.
        /// </summary>
        private static object GroupValueV8(object value, string interval)
        {
            if (value == null)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(interval))
            {
                return value;
            }

            DateTime date;
            if (value is DateTime existing)
            {
                date = existing;
            }
            else if (!DateTime.TryParse(
                         Convert.ToString(value, CultureInfo.CurrentCulture),
                         CultureInfo.CurrentCulture,
                         DateTimeStyles.None,
                         out date))
            {
                return value;
            }

            var pt = CultureInfo.GetCultureInfo("pt-BR");
            var weekOfYear = pt.Calendar.GetWeekOfYear(date, pt.DateTimeFormat.CalendarWeekRule, pt.DateTimeFormat.FirstDayOfWeek);
            return interval switch
            {
                "Year" => date.Year.ToString(CultureInfo.InvariantCulture),
                "Quarter" => "T" + (((date.Month - 1) / 3) + 1),
                "Month" => date.ToString("MMMM", pt),
                "Day" => date.Day.ToString(CultureInfo.InvariantCulture),
                "DayOfYear" => date.DayOfYear.ToString(CultureInfo.InvariantCulture),
                "DayOfWeek" => date.ToString("dddd", pt),
                "WeekOfYear" => weekOfYear.ToString(CultureInfo.InvariantCulture),
                "WeekOfMonth" => (((date.Day - 1) / 7) + 1).ToString(CultureInfo.InvariantCulture),
                "Hour" => date.ToString("HH", CultureInfo.InvariantCulture),
                "Minute" => date.ToString("mm", CultureInfo.InvariantCulture),
                "Second" => date.ToString("ss", CultureInfo.InvariantCulture),
                "DayMonthYear" => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                "QuarterYear" => date.Year + "/T" + (((date.Month - 1) / 3) + 1),
                "MonthYear" => date.ToString("yyyy/MM", CultureInfo.InvariantCulture),
                "WeekYear" => date.Year + "/" + weekOfYear.ToString("00", CultureInfo.InvariantCulture),
                "DateHour" => date.ToString("yyyy-MM-dd HH", CultureInfo.InvariantCulture),
                "DateHourMinute" => date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                "DateHourMinuteSecond" => date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                "None" => date.TimeOfDay == TimeSpan.Zero
                    ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    : date.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                _ => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Count counts every row, including null values. Countdistinct counts non-null values
        /// distinct by their text, ignoring case. Every other summary keeps only values that
        /// convert to decimal and returns null when there are none; unknown names sum. summary must
        /// not be null, and Slice substitutes Sum for a blank one. For example, values 2, null, "x"
        /// and 4 give count 4, countdistinct 3, sum 6 and average 3.
        /// </summary>
        public static object AggregateV8(DataTable table, List<DataRow> rows, string field, string summary)
        {
            var values = rows.Select(row => ReadValueV8(table, row, field));
            if (summary.ToLowerInvariant() == "count")
            {
                return (decimal)rows.Count;
            }

            if (summary.ToLowerInvariant() == "countdistinct")
            {
                return (decimal)values.Where(value => value != null)
                    .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Count();
            }

            var numbers = values.Select(ToDecimalV8).Where(value => value.HasValue).Select(value => value.Value).ToList();
            if (numbers.Count == 0)
            {
                return null;
            }

            return summary.ToLowerInvariant() switch
            {
                "average" or "avg" => numbers.Average(),
                "min" => numbers.Min(),
                "max" => numbers.Max(),
                "median" => MedianV8(numbers),
                _ => numbers.Sum()
            };
        }

        /// <summary>
        /// Sorts the list in place and assumes it is not empty; AggregateV8 checks that first. For
        /// example, 5, 1, 3, 2 sorts to 1, 2, 3, 5, and with an even count the result is (2+3)/2 =
        /// 2.5.
        /// </summary>
        private static decimal MedianV8(List<decimal> numbers)
        {
            numbers.Sort();
            var middle = numbers.Count / 2;
            return numbers.Count % 2 == 1
                ? numbers[middle]
                : (numbers[middle - 1] + numbers[middle]) / 2;
        }

        /// <summary>
        /// Evaluates row-level expressions against whichever row is currently assigned to Row.
        /// Missing columns and DBNull read as null. Aggregates throw, and ApplyCalculatedFieldsV8
        /// turns that into a DBNull cell.
        /// </summary>
        private sealed class RowContextV8 : IExpressionContextV8
        {
            private readonly Dictionary<string, object> _parameters;

            public DataRow Row { get; set; }

            public RowContextV8(Dictionary<string, object> parameters)
            {
                _parameters = parameters;
            }

            public object GetField(string name)
            {
                return Row != null && Row.Table.Columns.Contains(name) && !(Row[name] is DBNull) ? Row[name] : null;
            }

            public object GetParameter(string name)
            {
                return _parameters.TryGetValue(name, out var value) ? value : null;
            }

            public object Aggregate(string function, ExpressionNodeV8 argument)
            {
                throw new FormatException("Agregação não pode ser usada em campo calculado de linha.");
            }
        }

        /// <summary>
        /// Evaluates aggregated expressions over one group's rows. A bare field reference reads the
        /// group's first row, which suits dimension columns that are constant within the group.
        /// </summary>
        private sealed class GroupContextV8 : IExpressionContextV8
        {
            private readonly DataTable _table;
            private readonly List<DataRow> _rows;
            private readonly Dictionary<string, object> _parameters;

            public GroupContextV8(DataTable table, List<DataRow> rows, Dictionary<string, object> parameters)
            {
                _table = table;
                _rows = rows;
                _parameters = parameters;
            }

            public object GetField(string name)
            {
                return _rows.Count > 0 ? ReadValueV8(_table, _rows[0], name) : null;
            }

            public object GetParameter(string name)
            {
                return _parameters.TryGetValue(name, out var value) ? value : null;
            }

            /// <summary>
            /// A plain field argument goes to AggregateV8, so median and text countdistinct work
            /// there. A null argument returns the row count. Any other expression is evaluated per
            /// row and only numeric results are kept, so median here falls back to Sum and count
            /// returns all rows, or null when no row was numeric.
            /// </summary>
            public object Aggregate(string function, ExpressionNodeV8 argument)
            {
                if (argument is FieldNodeV8 field)
                {
                    return AggregateV8(_table, _rows, field.Name, function);
                }

                if (argument is null)
                {
                    return (decimal)_rows.Count;
                }

                var context = new RowContextV8(_parameters);
                var numbers = new List<decimal>();
                foreach (var row in _rows)
                {
                    context.Row = row;
                    var value = ToDecimalV8(argument.Evaluate(context));
                    if (value.HasValue)
                    {
                        numbers.Add(value.Value);
                    }
                }

                if (numbers.Count == 0)
                {
                    return null;
                }

                return function.ToLowerInvariant() switch
                {
                    "count" => (decimal)_rows.Count,
                    "countdistinct" => (decimal)numbers.Distinct().Count(),
                    "average" or "avg" => numbers.Average(),
                    "min" => numbers.Min(),
                    "max" => numbers.Max(),
                    _ => numbers.Sum()
                };
            }
        }
    }
}

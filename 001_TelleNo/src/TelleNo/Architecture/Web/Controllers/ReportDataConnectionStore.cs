/*
 * Keeps report data connection parameters in a process-wide, expiring store and serves them to the
 * report designer's data source wizard and connection provider. Each stored entry is tagged with
 * an owner key built from the current request context. Set records an entry, logs it and prunes
 * expired entries, and TryGet hands an entry back only while it is unexpired and, unless its name
 * is a hyphenless GUID, only to the same owner. The wizard provider lists and resolves names
 * through the store. The connection provider service splits a composite name, tries the store
 * first and then falls back to cached SqlDataSource objects.
 */
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Controllers {

    public static class ReportDataConnectionStore
    {
        /// <summary>
        /// Shared by every caller in the process. Keys compare case-insensitively, so "Sales" and
        /// "sales" name one entry.
        /// </summary>
        static readonly ConcurrentDictionary<string, Entry> Connections = new(StringComparer.OrdinalIgnoreCase);

        public static void Set(string name, DataConnectionParametersBase parameters, TimeSpan lifetime, string description)
        {
            // The same instant sets the expiry and drives pruning below, so a zero or negative
            // lifetime makes the new entry expire at once and be removed by the loop.
            var now = DateTime.UtcNow;
            var expirationUtc = now.Add(lifetime);

            // Indexer assignment replaces any entry with that name, even one held under another
            // owner key.
            Connections[name] = new Entry(
                parameters,
                expirationUtc,
                GetOwnerKey(),
                description
            );
            
            // Only feeds the log line; true when a custom connection string mentions XpoProvider
            // anywhere, in any case.
            bool ehXpo = parameters is CustomStringConnectionParameters csc &&
                         csc.ConnectionString?.Contains("XpoProvider", StringComparison.OrdinalIgnoreCase) == true;
            
            new BaseController().grava_log("relat store connection", $"nome={description}; tipo={parameters.GetType().Name}; " +
                                                       $"xpoProvider={(ehXpo ? "sim" : "nao")}",
                "", 0);

            // Expired entries are pruned only here and on an expired read in TryGet. Removing
            // entries while enumerating a ConcurrentDictionary does not throw.
            foreach (var item in Connections)
            {
                if (item.Value.ExpiresUtc <= now)
                    Connections.TryRemove(item.Key, out _);
            }
        }

        public static bool TryGet(string name, out DataConnectionParametersBase? parameters)
        {
            parameters = null;

            if (!Connections.TryGetValue(name, out var entry))
                return false;

            // A name that parses as a 32-digit GUID in "N" format skips the owner comparison. Any
            // other name must match the caller's owner key.
            var newStoreSecurityApproach = Guid.TryParseExact(name, "N", out _);

            if (!newStoreSecurityApproach && !string.Equals(entry.OwnerKey, GetOwnerKey(), StringComparison.OrdinalIgnoreCase))
                return false;

            // Entries past their expiry are removed on read, so an owner match alone does not
            // return them.
            if (entry.ExpiresUtc <= DateTime.UtcNow)
            {
                Connections.TryRemove(name, out _);
                return false;
            }

            parameters = entry.Parameters;
            return true;
        }

        public static Dictionary<string, string> GetConnectionDescriptions()
        {
            var now = DateTime.UtcNow;
            var ownerKey = GetOwnerKey();

            // Always filters by owner, so GUID-named entries from other owners can be fetched by
            // TryGet but are never listed here.
            return Connections
                .Where(item => item.Value.ExpiresUtc > now
                               && string.Equals(item.Value.OwnerKey, ownerKey, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    item => item.Key,
                    item => item.Value.Description,
                    StringComparer.OrdinalIgnoreCase);
        }

        static string GetOwnerKey()
        {
            var ctx = ContextManager.GetCurrentCtx() ?? "";
            if (!string.IsNullOrWhiteSpace(ctx))
                return $"ctx:{ctx}";

            var login = ContextManager.GetValue("login") ?? "";
            var company = ContextManager.GetValue("lempresa") ?? "";
            var module = ContextManager.GetValue("modulo") ?? "";
            return string.Join("\u001F", login, company, module);
        }

        sealed record Entry(
            DataConnectionParametersBase Parameters,
            DateTime ExpiresUtc,
            string OwnerKey,
            string Description
        );
    }

    public class MyDataSourceWizardConnectionStringsProvider : IDataSourceWizardConnectionStringsProvider {
        
        public Dictionary<string, string> GetConnectionDescriptions() {
            var descriptions = ReportDataConnectionStore.GetConnectionDescriptions();
            new BaseController().grava_log("relat wizard descriptions", descriptions.Count.ToString(), "", 0);
            return descriptions;
        }

        /// <summary>
        /// Throws KeyNotFoundException when the name is missing, expired or held by another owner.
        /// </summary>
        public DataConnectionParametersBase GetDataConnectionParameters(string name) {
            new BaseController().grava_log("relat wizard connection", name, "", 0);
            if (ReportDataConnectionStore.TryGet(name, out var parameters) && parameters is not null)
                return parameters;
            throw new KeyNotFoundException($"Connection string '{name}' not found.");
        }
    }

    public class MyConnectionProviderFactory : IConnectionProviderFactory {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IMemoryCache _cache;

        public MyConnectionProviderFactory(IHttpContextAccessor httpContextAccessor, IMemoryCache cache) {
            _httpContextAccessor = httpContextAccessor;
            _cache = cache;
        }

        /// <summary>
        /// Each call builds a new service that shares the injected accessor and cache.
        /// </summary>
        public DevExpress.DataAccess.Wizard.Services.IConnectionProviderService Create() {
            new BaseController().grava_log("relat connection factory", "create", "", 0);
            return new MyConnectionProviderService(_httpContextAccessor, _cache);
        }
    }
    public class MyConnectionProviderService : DevExpress.DataAccess.Wizard.Services.IConnectionProviderService {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IMemoryCache _cache;

        public MyConnectionProviderService(IHttpContextAccessor httpContextAccessor, IMemoryCache cache) {
            _httpContextAccessor = httpContextAccessor;
            _cache = cache;
        }

        public DevExpress.DataAccess.Sql.SqlDataConnection LoadConnection(string connectionName) {
            var ctx = "";
            var patchUid = "";
            var user = "";
            // A name with at least three underscore-separated parts is split, e.g.
            // "sales_abc_p1_u_x" gives name "sales", ctx "abc", patchUid "p1" and user "u_x".
            // Shorter names are kept whole and leave the key parts empty.
            var parts = connectionName.Split('_');
            BaseController ibaseCont = new BaseController();
            ibaseCont.grava_log("relat connection", connectionName, "", 0);
            if (parts.Length >= 3) {
                connectionName = parts[0];
                ctx = parts[1];
                patchUid = parts[2];
                user = string.Join("_", parts.Skip(3));
            }
            
            string cacheKey = $"ReportDataSources_{ctx}_{patchUid}_{user}";
            try {
                // Uses the stripped name, and the owner check runs against the current request's
                // context.
                if (ReportDataConnectionStore.TryGet(connectionName, out var parameters) && parameters is not null) {
                    bool ehXpo = parameters is CustomStringConnectionParameters csc &&
                                 csc.ConnectionString?.Contains("XpoProvider", StringComparison.OrdinalIgnoreCase) == true;
                    ibaseCont.grava_log("relat connection parameters", $"tipo={parameters.GetType().Name}; " +
                                                                       $"xpoProvider={(ehXpo ? "sim" : "nao")}",
                        "", 0);

                    return new DevExpress.DataAccess.Sql.SqlDataConnection(connectionName, parameters);
                }

                // Recupera as fontes de dados armazenadas no cache
                if (_cache.TryGetValue(cacheKey, out Dictionary<string, object>? dataSources) && dataSources != null) {
                    // Verifica se a fonte de dados contém a conexão desejada
                    if (dataSources.TryGetValue(connectionName, out object? dataSource)) {

                        // Only SqlDataSource entries that have connection parameters are used;
                        // anything else falls through to the throw.
                        if (dataSource is DevExpress.DataAccess.Sql.SqlDataSource sqlDataSource &&
                            sqlDataSource.ConnectionParameters != null) {
                            return new DevExpress.DataAccess.Sql.SqlDataConnection(connectionName,
                                sqlDataSource.ConnectionParameters);
                        }
                    }
                }

                // This throw is caught just below, so every miss is logged as "Erro cache" before
                // the final throw.
                throw new KeyNotFoundException($"Connection string '{connectionName}' not found.");
            }
            catch (Exception e) {
                ibaseCont.grava_log("Erro cache", e.ToString(), "", 0);
            }

            // Callers receive this new exception, not the one caught above.
            throw new KeyNotFoundException($"Connection string '{connectionName}' not found.");
        }
    }

    public class SubmitRelatorioRequest
    {
        public string Ctx { get; set; }
        /// <summary>
        /// Starts empty, so it is not null unless it is assigned null.
        /// </summary>
        public Dictionary<string, object?> Parametros { get; set; } = new();
    }

    public sealed record TelegramIncoming(string Empresa, string Login, string Address);
}

using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Process-wide cache of the tables that pega_dados loads for the pivot grids (Default,
    /// DefaultBI_js, PivotGridData, PivotGridDataBI_js). An entry belongs to the browser context,
    /// company and module it was loaded for; InvalidateCurrent drops the entries of the current
    /// context's company and module (after filters, dictionary or calculated rows change).
    /// </summary>
    public static class PivotGridDataCache
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);
        private const int MaxEntries = 64;

        private sealed record Entry(string Scope, DataTable Data, DateTime LoadedAtUtc);

        private static readonly ConcurrentDictionary<string, Entry> Entries = new(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);

        /// <summary>
        /// Scope of the current request: context id, company and module. The module comes from
        /// the user data when it names one (pega_dados reads it from there), else from the context.
        /// </summary>
        private static string CurrentScope(string userData)
        {
            var module = ContextManager.GetValue("modulo") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(userData))
            {
                try
                {
                    var fromUserData = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(userData)?.modulo;
                    if (!string.IsNullOrWhiteSpace(fromUserData)) module = fromUserData;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                }
            }
            return (ContextManager.GetCurrentContextId() ?? string.Empty) + "\u001D" +
                (ContextManager.GetValue("lempresa") ?? string.Empty) + "\u001D" + module;
        }

        private static string CurrentScopePrefix()
            => (ContextManager.GetCurrentContextId() ?? string.Empty) + "\u001D" +
                (ContextManager.GetValue("lempresa") ?? string.Empty) + "\u001D";

        public static string CreateSignature(string userData)
        {
            var scope = CurrentScope(userData ?? string.Empty);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userData ?? string.Empty)));
            return scope + "\u001E" + hash;
        }

        public static bool TryGet(string signature, out DataTable data)
        {
            data = null;
            if (signature is null || !Entries.TryGetValue(signature, out var entry))
                return false;
            if (DateTime.UtcNow - entry.LoadedAtUtc > Lifetime)
            {
                Entries.TryRemove(signature, out _);
                return false;
            }
            data = entry.Data;
            return true;
        }

        public static void Set(string signature, DataTable data)
        {
            if (signature is null || data is null) return;
            var scope = signature.Split('\u001E')[0];
            Entries[signature] = new Entry(scope, data, DateTime.UtcNow);
            if (Entries.Count > MaxEntries)
            {
                // The oldest entries go first once the cap is passed.
                foreach (var old in Entries.OrderBy(item => item.Value.LoadedAtUtc).Take(Entries.Count - MaxEntries).ToList())
                    Entries.TryRemove(old.Key, out _);
            }
        }

        /// <summary>
        /// One gate per signature, so concurrent misses of the same data load it once.
        /// </summary>
        public static SemaphoreSlim GetLoadGate(string signature)
            => Gates.GetOrAdd(signature ?? string.Empty, _ => new SemaphoreSlim(1, 1));

        /// <summary>
        /// Drops every entry of the current context and company (all of its modules' user data),
        /// so the next load reads the source again.
        /// </summary>
        public static void InvalidateCurrent()
        {
            var prefix = CurrentScopePrefix();
            foreach (var key in Entries.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    Entries.TryRemove(key, out _);
        }
    }
}

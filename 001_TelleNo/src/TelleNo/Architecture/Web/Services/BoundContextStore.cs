using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Private context values kept outside the browser URL, each bound to the hash of a
/// per-browser secret.
/// </summary>
public sealed partial class BoundContextStore
{
    public const string CookieName = ".MyBI.ContextBrowser";

    private static readonly object RequestSecretKey = new();
    private readonly TimeProvider clock;
    private readonly TimeSpan idleTimeout;
    private readonly TimeSpan absoluteTimeout;
    private readonly ConcurrentDictionary<string, Entry> entries = new();

    public volatile bool ExpirationEnabled;

    public BoundContextStore(TimeProvider clock, TimeSpan idleTimeout, TimeSpan absoluteTimeout)
    {
        this.clock = clock;
        this.idleTimeout = idleTimeout;
        this.absoluteTimeout = absoluteTimeout;
        ExpirationEnabled = true;
    }

    /// <summary>
    /// Created is fixed for the life of a context and for every fork of it, so the absolute timeout
    /// never restarts.
    /// </summary>
    private sealed class Entry(string owner, DateTimeOffset now)
    {
        public readonly string Owner = owner;
        public readonly DateTimeOffset Created = now;
        public DateTimeOffset LastUsed = now;
        public readonly ConcurrentDictionary<string, string> Values = new();
    }

    /// <summary>
    /// Either limit ends a context; for example, with a 20-minute idle and 8-hour absolute timeout,
    /// a context used every minute still expires 8 hours after creation.
    /// </summary>
    private bool Expired(Entry entry, DateTimeOffset now) =>
        ExpirationEnabled &&
        (now - entry.LastUsed >= idleTimeout || now - entry.Created >= absoluteTimeout);

    /// <summary>
    /// Returns the context values for the handle, or null when the handle is unknown,
    /// expired or owned by another browser. A context is created only for the handle
    /// assigned to the current request.
    /// </summary>
    public ConcurrentDictionary<string, string>? Get(
        Microsoft.AspNetCore.Http.HttpContext http,
        string id,
        bool create = false,
        bool touch = true)
    {
        // Blank or oversized handles are rejected before any lookup or hashing.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128)
        {
            return null;
        }

        // Only the handle assigned to this request may create a context.
        create = create &&
            string.Equals(http.Items["ctx"] as string, id, StringComparison.Ordinal);

        string? secretValue = BrowserSecret(http, create);
        if (secretValue is null)
        {
            return null;
        }

        // Only the SHA-256 of the browser secret is stored, and every access must present a secret
        // with the same hash.
        string owner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secretValue)));
        if (!entries.TryGetValue(id, out Entry? entry))
        {
            if (!create)
            {
                return null;
            }

            // GetOrAdd means that when two requests race, both use the single stored entry, and
            // the owner check below rejects the loser if its secret differs.
            entry = entries.GetOrAdd(id, _ => new Entry(owner, clock.GetUtcNow()));
        }

        lock (entry)
        {
            // A handle presented by another browser gets the same null as an unknown one.
            if (!string.Equals(entry.Owner, owner, StringComparison.Ordinal))
            {
                return null;
            }

            DateTimeOffset now = clock.GetUtcNow();
            if (Expired(entry, now))
            {
                return null;
            }

            string path = http.Request.Path.Value ?? "";
            // Background keep-alive traffic must not extend a context's lifetime.
            if (touch && !path.EndsWith("/Heartbeat", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith("/KeepAlive", StringComparison.OrdinalIgnoreCase))
            {
                entry.LastUsed = now;
            }

            return entry.Values;
        }
    }

    /// <summary>
    /// Copies the context under a new handle and makes it the handle of the current request.
    /// The old handle stays until the caller removes it.
    /// </summary>
    public string? Fork(Microsoft.AspNetCore.Http.HttpContext http, string id)
    {
        // Get checks owner and expiry without touching LastUsed; the entry is then fetched again
        // and rechecked under its lock because it may have expired or been removed in between.
        if (Get(http, id, touch: false) is null || !entries.TryGetValue(id, out Entry? old))
        {
            return null;
        }

        lock (old)
        {
            DateTimeOffset now = clock.GetUtcNow();
            if (Expired(old, now))
            {
                return null;
            }

            string next = Guid.NewGuid().ToString("N");
            // The copy keeps the original creation time, so forking cannot extend the absolute
            // lifetime.
            Entry copy = new(old.Owner, old.Created) { LastUsed = now };
            foreach (var value in old.Values)
            {
                copy.Values[value.Key] = value.Value;
            }
            // The stored "ctx" value is rewritten to the new handle so the copied values point to
            // themselves.
            copy.Values["ctx"] = next;

            if (!entries.TryAdd(next, copy))
            {
                return null;
            }

            http.Items["ctx"] = next;
            return next;
        }
    }

    public void Remove(string id) => entries.TryRemove(id, out _);

    public void RemoveExpired()
    {
        DateTimeOffset now = clock.GetUtcNow();
        // Enumerating a ConcurrentDictionary while removing from it is allowed; entries added
        // during the scan may or may not be visited.
        foreach (KeyValuePair<string, Entry> entry in entries)
        {
            lock (entry.Value)
            {
                if (Expired(entry.Value, now))
                {
                    entries.TryRemove(entry.Key, out _);
                }
            }
        }
    }
}

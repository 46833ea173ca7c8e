/*
 * Keeps per-context key/value data in a static in-memory store, keyed by a context id that each
 * request carries. Every read and write first resolves the id from the current request with
 * GetRequestedContextId, then asks the store for that entry, passing the HttpContext along with
 * the id. Configure must run first: without an accessor there is no current request, so reads
 * return null and writes do nothing. ConfigureTimeouts swaps in a new store, leaving earlier
 * entries unreachable, and a timer purges expired entries every five minutes.
 */
#pragma warning disable CS0618
using TelleNo.Architecture.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;                 // JsonConvert
using System.Collections.Concurrent;

namespace TelleNo.Architecture.Web.Controllers;

public static class ContextManager
{
    private static IHttpContextAccessor? _httpContextAccessor;

    /// <summary>
    /// Idle and absolute limits of 2 and 10 hours equal the 120 and 600 minute fallbacks in
    /// ConfigureTimeouts.
    /// </summary>
    private static BoundContextStore _store = new BoundContextStore(TimeProvider.System, TimeSpan.FromHours(2), TimeSpan.FromHours(10));

    /// <summary>
    /// The lambda reads _store on each tick, so once ConfigureTimeouts replaces the store, cleanup
    /// runs against the new one.
    /// </summary>
    private static readonly System.Threading.Timer _expirationCleanup = new System.Threading.Timer(
        _ => _store.RemoveExpired(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

    public static void ConfigureTimeouts(IConfiguration configuration)
    {
        // A missing, non-numeric, zero or negative setting gives the fallback; for example "0" or
        // "abc" for the idle key yields 120.
        int ReadMinutes(string key, int fallback)
            => int.TryParse(configuration[key], out var minutes) && minutes > 0 ? minutes : fallback;

        var idleTimeout = ReadMinutes("ContextSecurity:IdleTimeoutMinutes", 120);
        var absoluteTimeout = ReadMinutes("ContextSecurity:AbsoluteTimeoutMinutes", 600);
        _store = new BoundContextStore(TimeProvider.System, TimeSpan.FromMinutes(idleTimeout), TimeSpan.FromMinutes(absoluteTimeout));
        // The new store does not carry over the old ExpirationEnabled flag, so the preference is
        // read again and applied to it.
        ReloadExpirationPreference();
    }

    public static void ReloadExpirationPreference()
    {
        var baseController = new BaseController();
        var raw = baseController.cread(baseController.mpathr() + "/config.ini", "psessao", "", 0);
        // Only "true", in any letter case and with surrounding whitespace trimmed, turns
        // expiration on; any other value turns it off.
        _store.ExpirationEnabled = string.Equals(raw.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    private static HttpContext? CurrentHttpContext() => _httpContextAccessor?.HttpContext;

    public static void SetValue(string key, object? value)
    {
        var httpCtx = CurrentHttpContext();
        if (httpCtx is null) return;

        var id = GetRequestedContextId(httpCtx);
        // Unlike the readers, a write passes create: true, so it can make an entry for an id the
        // store does not hold yet.
        var contextData = _store.Get(httpCtx, id, create: true, touch: true);
        if (contextData is null) return;

        // A null value is stored as an empty string; strings are stored unchanged and all other
        // values as JSON, which GetValue<T> later deserializes.
        if (value is null)
        {
            contextData[key] = "";
        }
        else
        {
            contextData[key] = value as string ?? JsonConvert.SerializeObject(value);
        }
    }

    public static string? ForkCurrentContext()
    {
        var httpCtx = CurrentHttpContext();
        return httpCtx is null ? null : _store.Fork(httpCtx, GetRequestedContextId(httpCtx));
    }

    public static void ClearContext(string? ctxId)
    {
        if (string.IsNullOrWhiteSpace(ctxId)) return;
        _store.Remove(ctxId);
    }

    public static string? Getctx() => GetCurrentContextId();

    public static string? GetValue(string key)
    {
        var id = GetCurrentContextId();
        if (id is null) return null;

        var httpCtx = CurrentHttpContext();
        var contextData = httpCtx is null ? null : _store.Get(httpCtx, id, create: false, touch: true);
        if (contextData is not null)
        {
            // The "ctx" key is filled in on first read with the context's own id, so callers can
            // fetch the id like any stored value.
            if (key == "ctx" && !contextData.ContainsKey(key)) contextData[key] = id;
            if (contextData.TryGetValue(key, out var val)) return val;
        }
        return null;
    }

    public static T? GetValue<T>(string key)
    {
        var id = GetCurrentContextId();
        if (id is null) return default;

        var httpCtx = CurrentHttpContext();
        var contextData = httpCtx is null ? null : _store.Get(httpCtx, id, create: false, touch: true);
        if (contextData is not null && contextData.TryGetValue(key, out var valStr))
        {
            try
            {
                // String targets return the stored text directly, skipping JSON parsing.
                if (typeof(T) == typeof(string)) return (T)(object)valStr;
                return JsonConvert.DeserializeObject<T>(valStr);
            }
            catch { return default; }
        }
        return default;
    }

    public static void Configure(IHttpContextAccessor accessor)
        => _httpContextAccessor = accessor;

    public static string? GetCurrentCtx() => GetCurrentContextId();

    public static string? GetCurrentContextId()
    {
        var httpCtx = CurrentHttpContext();
        if (httpCtx is null) return null;

        var id = GetRequestedContextId(httpCtx);
        // A requested id is returned only when the store holds an entry for it; otherwise the
        // result is null.
        return _store.Get(httpCtx, id, create: false, touch: true) is not null ? id : null;
    }

    public static bool HasValidContext(HttpContext http)
        => HasValidContext(http, GetRequestedContextId(http));

    /// <summary>
    /// Passes touch: false, unlike GetValue and GetCurrentContextId, which pass touch: true.
    /// </summary>
    public static bool HasValidContext(HttpContext http, string? id)
        => _store.Get(http, id, create: false, touch: false) is not null;

    /// <summary>
    /// Sources are tried in a fixed order, the first non-blank winning: a string in Items, the
    /// query string, the X-Ctx header, any other non-null Items value, the form body, then the
    /// Referer URL's query.
    /// </summary>
    public static string? GetRequestedContextId(HttpContext httpCtx, bool includeForm = true)
    {
        if (httpCtx.Items["ctx"] is string fromItems && !string.IsNullOrWhiteSpace(fromItems))
            return fromItems;

        if (httpCtx.Request.Query.TryGetValue("ctx", out var qs) && !string.IsNullOrWhiteSpace(qs))
            return qs.ToString();

        if (httpCtx.Request.Headers.TryGetValue("X-Ctx", out var hdr) && !string.IsNullOrWhiteSpace(hdr.ToString()))
            return hdr.ToString();

        // Picks up a non-null, non-string Items value, converting it with ToString.
        if (httpCtx.Items.ContainsKey("ctx") && httpCtx.Items["ctx"] is not null)
            return httpCtx.Items["ctx"]!.ToString();

        // Reading Form can throw on a bad or unreadable body; such errors are ignored and the
        // search moves on to the Referer.
        try
        {
            if (includeForm && httpCtx.Request.HasFormContentType &&
                httpCtx.Request.Form.TryGetValue("ctx", out var fromForm) &&
                !string.IsNullOrWhiteSpace(fromForm))
                return fromForm.ToString();
        }
        catch { }

        var referer = httpCtx.Request.Headers["Referer"].ToString();
        if (!string.IsNullOrEmpty(referer) && Uri.TryCreate(referer, UriKind.Absolute, out var refUri))
        {
            var qsReferer = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(refUri.Query);
            if (qsReferer.TryGetValue("ctx", out var fromReferer) && !string.IsNullOrWhiteSpace(fromReferer))
                return fromReferer.ToString();

            if (httpCtx.Request.Query.TryGetValue("ctx", out var currentCtx) && !string.IsNullOrWhiteSpace(currentCtx.ToString()))
                return currentCtx.ToString();
        }

        return null;
    }
}

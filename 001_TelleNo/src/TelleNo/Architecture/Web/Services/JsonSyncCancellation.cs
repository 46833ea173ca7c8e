using System.Globalization;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Whether a cancellation (the control hash's <c>cancelledThroughUtc</c>) covers a queued JSON run:
/// a manual run carries the mark read when it was queued and is covered when the mark changed
/// since; a scheduled run is covered when it was created at or before that instant.
/// </summary>
public static class JsonSyncCancellation
{
    public static bool CoversRun(string? cancelledThroughUtc, DateTime createdAt, string? marker)
    {
        if (string.IsNullOrWhiteSpace(cancelledThroughUtc)) return false;
        if (marker != null) return !string.Equals(marker, cancelledThroughUtc, StringComparison.Ordinal);
        if (!DateTimeOffset.TryParse(cancelledThroughUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var through))
            return false;
        var created = createdAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(createdAt, DateTimeKind.Utc) : createdAt.ToUniversalTime();
        return created <= through.UtcDateTime;
    }
}

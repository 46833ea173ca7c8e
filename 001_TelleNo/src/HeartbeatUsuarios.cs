/*
 * Tracks the last UTC heartbeat time of each user in a thread-safe map. Keys are trimmed and
 * compared case-insensitively. A user counts as expired only after registering and then staying
 * silent past the limit.
 */
using System;
using System.Collections.Concurrent;

public static class HeartbeatUsuarios
{
    private static readonly ConcurrentDictionary<string, DateTime> Ultimos =
        new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    public static void Registrar(string usuario)
    {
        if (string.IsNullOrWhiteSpace(usuario)) return;
        Ultimos[usuario.Trim()] = DateTime.UtcNow;
    }

    public static bool Expirado(string usuario, int segundosLimite = 35)
    {
        if (string.IsNullOrWhiteSpace(usuario)) return false;
        // Users who never registered, or who were removed, are reported as not expired.
        if (!Ultimos.TryGetValue(usuario.Trim(), out var t)) return false;

        // For example, with the default 35 seconds, a user last registered 40 seconds ago gives 40
        // > 35, which is true.
        return DateTime.UtcNow - t > TimeSpan.FromSeconds(segundosLimite);
    }

    public static void Remover(string usuario)
    {
        if (string.IsNullOrWhiteSpace(usuario)) return;
        Ultimos.TryRemove(usuario.Trim(), out _);
    }
}

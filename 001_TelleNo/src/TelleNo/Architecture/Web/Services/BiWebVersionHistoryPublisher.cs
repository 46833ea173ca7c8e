/*
 * Publishes a fixed list of release notes into a SQLite version history table at startup.
 * ApplyAsync first asks FindDatabase for an existing database file and returns silently if none is
 * found. Otherwise it makes sure the table and its unique key index exist and deletes two fixed
 * keys. It then inserts each entry, skipping any whose Id or key is already stored. Any failure
 * while opening or writing is swallowed so that startup continues.
 */
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Writes the release notes into the shared version history table when its database is found.
/// </summary>
public static class BiWebVersionHistoryPublisher
{
    private sealed record VersionEntry(
        Guid Id,
        string Key,
        string Category,
        string Text,
        DateTime TimestampUtc);

    /// <summary>
    /// The Chave column has a unique index and Id is the primary key, so INSERT OR IGNORE makes
    /// repeated runs leave already-written entries unchanged.
    /// </summary>
    private static readonly VersionEntry[] Entries =
    [
        new VersionEntry(
            Guid.Parse("2e6e0989-c273-4491-babe-a45691664ac9"),
            "2026-08-29-downloads-versao-8-desktop",
            "Administração",
            "Adicionados na tela Ajuda os downloads da Versão 8 para Linux e Windows e da versão Desktop.",
            new DateTime(2026, 8, 29, 22, 5, 24, DateTimeKind.Utc))
    ];

    public static async Task ApplyAsync(IWebHostEnvironment environment)
    {
        string? path = FindDatabase(environment.ContentRootPath);
        if (path is null)
        {
            return;
        }

        try
        {
            // ReadWrite mode opens only an existing file, so a database that disappears after
            // FindDatabase raises an error rather than creating an empty file.
            string connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWrite,
                Cache = SqliteCacheMode.Shared
            }.ToString();

            await using SqliteConnection connection = new(connectionString);
            await connection.OpenAsync();

            await using (SqliteCommand schema = connection.CreateCommand())
            {
                // busy_timeout makes the following statements wait up to 5000 ms for locks held by
                // other connections instead of failing at once; the DELETE runs on every start.
                schema.CommandText = """
PRAGMA busy_timeout=5000;
CREATE TABLE IF NOT EXISTS HistoricoVersoes (
    Id TEXT NOT NULL CONSTRAINT PK_HistoricoVersoes PRIMARY KEY,
    Chave TEXT NOT NULL,
    Categoria TEXT NOT NULL,
    Texto TEXT NOT NULL,
    DataHoraUtc TEXT NOT NULL,
    CriadoPorUsuarioId TEXT NULL,
    Ativo INTEGER NOT NULL DEFAULT 1,
    CONSTRAINT FK_HistoricoVersoes_Usuarios_CriadoPorUsuarioId
        FOREIGN KEY (CriadoPorUsuarioId) REFERENCES Usuarios (Id) ON DELETE SET NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_HistoricoVersoes_Chave
    ON HistoricoVersoes (Chave);
DELETE FROM HistoricoVersoes
WHERE Chave IN (
    '2026-08-29-central-suporte-base-conhecimento',
    '2026-08-29-historico-versoes');
""";
                await schema.ExecuteNonQueryAsync();
            }

            foreach (VersionEntry entry in Entries)
            {
                await using SqliteCommand insert = connection.CreateCommand();
                insert.CommandText = """
INSERT OR IGNORE INTO HistoricoVersoes
(Id, Chave, Categoria, Texto, DataHoraUtc, CriadoPorUsuarioId, Ativo)
VALUES ($id, $chave, $categoria, $texto, $dataHora, NULL, 1)
""";
                insert.Parameters.AddWithValue("$id", entry.Id.ToString());
                insert.Parameters.AddWithValue("$chave", entry.Key);
                insert.Parameters.AddWithValue("$categoria", entry.Category);
                insert.Parameters.AddWithValue("$texto", entry.Text);
                // The round-trip format keeps the UTC marker, for example
                // 2026-08-29T22:05:24.0000000Z.
                insert.Parameters.AddWithValue("$dataHora", entry.TimestampUtc.ToString("O"));
                await insert.ExecuteNonQueryAsync();
            }
        }
        catch
        {
            // Version history must never prevent the web application from starting.
        }
    }

    private static string? FindDatabase(string contentRoot)
    {
        DirectoryInfo? directory = new(Path.GetFullPath(contentRoot));
        // Checks the content root and at most five ancestors; for root /a/b it checks /a/b, /a and
        // /, then stops because Parent is null.
        for (int depth = 0; directory is not null && depth < 6; depth++, directory = directory.Parent)
        {
            string candidate = Path.Combine(
                directory.FullName,
                "ContratosRecorrentes",
                "App_Data",
                "contratos-recorrentes.db");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // The fallback is resolved from the content root's parent and is tried only after the
        // upward search finds nothing.
        string sibling = Path.GetFullPath(Path.Combine(
            contentRoot,
            "..",
            "ContratosRecorrentes",
            "src",
            "ContratosRecorrentes.Web",
            "App_Data",
            "contratos-recorrentes.db"));
        return File.Exists(sibling) ? sibling : null;
    }
}

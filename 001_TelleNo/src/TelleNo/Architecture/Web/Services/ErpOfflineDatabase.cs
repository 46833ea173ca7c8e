/*
 * Finds the SQLite file that holds one provider's offline ERP data for a company, and creates that
 * file on first use by copying it out of an older shared database. The provider and company are
 * checked first, and then the paths are built. Under a process-wide lock, the shared source is
 * backed up into a temporary file. Tables and rows from other providers are removed from the copy,
 * its integrity is checked, and it is then renamed into place. The source file is opened read-only
 * and is left as it was.
 */
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Services;

/// <summary>Resolve a base offline por integração e prepara a migração lazy da base antiga.</summary>
public static class ErpOfflineDatabase
{
    /// <summary>
    /// Lets only one thread in this process check for, copy and rename the target at a time.
    /// </summary>
    private static readonly object Gate = new();

    public static string Resolve(string applicationRoot, string company, string provider)
    {
        // An unknown provider throws before any path is built.
        if (!new[] { "contaazul", "bling", "omie", "beltaro", "nuvemshop", "olist", "cobli", "json" }.Contains(provider))
            throw new InvalidOperationException("Integração inválida para o banco offline.");
        // The company name becomes a directory name, so separators, "." and ".." are rejected to
        // keep the path inside the ERP folder.
        if (string.IsNullOrWhiteSpace(company) || company is "." or ".." || company.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || company.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("Empresa inválida para o banco ERP offline.");
        var appRoot = Path.GetFullPath(applicationRoot);
        // For example, an app root of C:\app\site gives C:\app\BIWebIAdb\ERP\Acme.
        var isolated = Path.GetFullPath(Path.Combine(appRoot, "..", "BIWebIAdb", "ERP", company));
        var target = Path.Combine(isolated, provider + "_offline.sqlite");
        var legacy = Path.Combine(appRoot, company, "TXTs", "erp_offline.sqlite");
        var original = Path.Combine(isolated, "erp_offline.sqlite");
        // A shared erp_offline.sqlite already in the isolated folder takes priority over the older
        // TXTs location.
        if (File.Exists(original)) legacy = original;
        lock (Gate)
        {
            // If the target already exists or there is no source, the path is returned without
            // migrating, even when no file exists there yet.
            if (File.Exists(target) || !File.Exists(legacy)) return target;
            RejectLinks(isolated);
            RejectLinks(legacy);
            Directory.CreateDirectory(isolated);
            // A unique temporary name means the target never shows a half-built copy; only the
            // final move makes it visible.
            var temporary = Path.Combine(isolated, "erp_offline.migrating-" + Guid.NewGuid().ToString("N") + ".sqlite");
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = legacy, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temporary, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
            {
                source.Open(); destination.Open(); source.BackupDatabase(destination);
                using (var command = destination.CreateCommand())
                {
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
                    var tables = new List<string>();
                    // All table names are read, and the reader is closed, before any table is
                    // dropped.
                    using (var reader = command.ExecuteReader()) while (reader.Read()) tables.Add(reader.GetString(0));
                    foreach (var tableName in tables)
                    using (var delete = destination.CreateCommand())
                    {
                        // The sync tables keep only this provider's rows. Other tables survive
                        // only with the provider's prefix: "bling" keeps erp_bling_*, "json" keeps
                        // json_*, and everything else is dropped.
                        if (tableName is "_erp_sync" or "_erp_schedule_sync") { delete.CommandText = "DELETE FROM \"" + tableName + "\" WHERE provider <> @provider"; delete.Parameters.AddWithValue("@provider", provider); }
                        else if (!tableName.StartsWith(provider == "json" ? "json_" : "erp_" + provider + "_", StringComparison.OrdinalIgnoreCase)) delete.CommandText = "DROP TABLE \"" + tableName.Replace("\"", "\"\"") + "\"";
                        else continue;
                        delete.ExecuteNonQuery();
                    }
                }
                // On failure this throws before the move, so the target is not created.
                using var verify = destination.CreateCommand(); verify.CommandText = "PRAGMA integrity_check"; if (!string.Equals(verify.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Falha na integridade da migração ERP offline. Origem preservada.");
            }
            File.Move(temporary, target);
            return target;
        }
    }

    private static void RejectLinks(string path)
    {
        // Walks from the path up through each ancestor and throws on any existing reparse point,
        // such as a symlink or junction.
        for (var item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)!)
            if ((File.Exists(item) || Directory.Exists(item)) && File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Migração ERP offline não permite links no caminho: " + item);
    }
}

/*
 * Stores and names uploaded files. Static helpers resolve the upload folder under wwwroot and the
 * Config.db connection from the current directory, clean a client file name and find a free one.
 * Instances are saved as rows of arquivos_upload. GetCount and Save create the table first when it
 * is missing, but ExistsPath does not, so the table must exist before ExistsPath is called.
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// One file sent through Configuracoes/UploadAssetsMaster: its row in the Config.db table
    /// <c>arquivos_upload</c> and its place under wwwroot/upload/arquivos.
    /// </summary>
    public class ArquivoItem
    {
        public string Id { get; set; }
        public DateTimeOffset UploadDate { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string RelativePath { get; set; }
        public string UploadedBy { get; set; }

        public static string UploadDir =>
            Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "upload", "arquivos");

        /// <summary>
        /// This is the same ../BIWebIAdb folder that DataFolder prepares; each call opens its own
        /// connection.
        /// </summary>
        static string ConnectionString =>
            "Data Source=" + Path.Combine(Directory.GetCurrentDirectory(), "..", "BIWebIAdb", "Config.db");

        public static void CreateTableIfNotExists()
        {
            using var cn = new SqliteConnection(ConnectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            // IF NOT EXISTS makes repeated calls harmless; every column is TEXT, the date
            // included.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS arquivos_upload (id TEXT PRIMARY KEY, upload_date TEXT, file_name TEXT, file_path TEXT, relative_path TEXT, uploaded_by TEXT)";
            cmd.ExecuteNonQuery();
        }

        public static void EnsureUploadDir() => Directory.CreateDirectory(UploadDir);

        /// <summary>Keeps letters, digits, '.', '-' and '_' of the name; the rest becomes '_'.</summary>
        public static string SanitizeName(string name)
        {
            var sb = new StringBuilder();
            // Path.GetFileName drops any folder part first, so "../x/a b?.txt" becomes "a b?.txt"
            // and then "a_b_.txt"; letters outside ASCII also count as letters.
            foreach (char c in Path.GetFileName(name ?? ""))
                sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            // Leading and trailing dots are cut, so "..." or an empty name ends as the fallback
            // "arquivo".
            string s = sb.ToString().Trim('.');
            return s.Length == 0 ? "arquivo" : s;
        }

        /// <summary>The name itself when free in the folder, else name_1.ext, name_2.ext, ...</summary>
        public static string NextFreeName(string folder, string name)
        {
            string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            string candidate = name;
            // Example: when relatorio.pdf and relatorio_1.pdf are both present, relatorio.pdf
            // yields relatorio_2.pdf.
            for (int i = 1; File.Exists(Path.Combine(folder, candidate)); i++)
                candidate = stem + "_" + i + ext;
            return candidate;
        }

        public static int GetCount()
        {
            CreateTableIfNotExists();
            using var cn = new SqliteConnection(ConnectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM arquivos_upload";
            // SQLite returns COUNT(*) as a 64-bit integer, hence the conversion to int.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public static bool ExistsPath(string filePath)
        {
            using var cn = new SqliteConnection(ConnectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM arquivos_upload WHERE file_path = $p";
            cmd.Parameters.AddWithValue("$p", filePath);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        public void Save()
        {
            CreateTableIfNotExists();
            using var cn = new SqliteConnection(ConnectionString);
            cn.Open();
            using var cmd = cn.CreateCommand();
            // INSERT OR REPLACE is keyed on id, so saving again with the same Id overwrites that
            // row instead of adding one.
            cmd.CommandText = "INSERT OR REPLACE INTO arquivos_upload (id, upload_date, file_name, file_path, relative_path, uploaded_by) VALUES ($id, $d, $n, $f, $r, $u)";
            // A null Id gets a new GUID only in the row; the object's Id stays null, so a second
            // Save adds another row.
            cmd.Parameters.AddWithValue("$id", Id ?? Guid.NewGuid().ToString());
            // The round-trip "o" format stores the offset and fractional seconds as ISO 8601 text.
            cmd.Parameters.AddWithValue("$d", UploadDate.ToString("o"));
            // Null text fields are bound as DBNull.Value and stored as SQL NULL.
            cmd.Parameters.AddWithValue("$n", (object)FileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$f", (object)FilePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$r", (object)RelativePath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$u", (object)UploadedBy ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }
}

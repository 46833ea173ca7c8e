using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace TelleNo.Architecture.Web.Controllers
{
    // SQLite helpers the image upload of DefaultController (UploadLogo) calls.
    public partial class DefaultController
    {
        /// <summary>Connection string of the applications database (aplicativos table).</summary>
        private string ConectarSqlite() => fconexaoap();

        /// <summary>Runs a command on a SQLite connection string; "" on success, else the error text.</summary>
        private string ExecutaSQLScalar(string sql, string constring) => ExecutaSQLScalar(sql, constring, "sqlite");

        /// <summary>
        /// Runs a command whose single @parameter (an image column value) is given as bytes; with
        /// no bytes it runs the command as it is. Returns "" on success, else the error text.
        /// </summary>
        private string ExecutaSQLScalarComando(string sql, string constring, string tipo, byte[] blob = null, string nomeParametro = "", string tipoParametro = "")
        {
            if (string.IsNullOrWhiteSpace(sql))
                return "Nenhuma query informada!";
            try
            {
                using var conn = new SqliteConnection(constring);
                conn.Open();
                using var cmd = new SqliteCommand(sql, conn);
                var parametro = string.IsNullOrEmpty(nomeParametro) ? Regex.Match(sql, @"@\w+").Value : nomeParametro;
                if (parametro.Length > 0)
                    cmd.Parameters.Add(new SqliteParameter(parametro, SqliteType.Blob) { Value = (object)blob ?? DBNull.Value });
                cmd.ExecuteNonQuery();
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}

using Microsoft.Data.Sqlite;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Keeps a company's uploaded logo and image as blobs in its row of the empresas table
    /// (columns logotipoblob and imagemblob, added on first use).
    /// </summary>
    public class DataLayerBlobs
    {
        /// <summary>
        /// Writes the logo and/or the image of <paramref name="empresa"/>; a null array leaves that
        /// blob as it is. The company row is created when missing.
        /// </summary>
        public async Task GravaBlobempresa(byte[] logotipo, string conexao, string empresa, byte[] imagem = null)
        {
            if (string.IsNullOrWhiteSpace(empresa)) return;
            await using var cn = new SqliteConnection(conexao.Trim().TrimEnd(';'));
            await cn.OpenAsync();
            foreach (string coluna in new[] { "logotipoblob", "imagemblob" })
            {
                try
                {
                    using var alter = cn.CreateCommand();
                    alter.CommandText = "ALTER TABLE empresas ADD COLUMN " + coluna + " BLOB";
                    await alter.ExecuteNonQueryAsync();
                }
                catch (SqliteException) { } // column already there
            }
            using (var ins = cn.CreateCommand())
            {
                ins.CommandText = "INSERT INTO empresas (empresa) SELECT $empresa WHERE NOT EXISTS (SELECT 1 FROM empresas WHERE empresa=$empresa)";
                ins.Parameters.AddWithValue("$empresa", empresa);
                await ins.ExecuteNonQueryAsync();
            }
            if (logotipo != null) await Gravar(cn, "logotipoblob", logotipo, empresa);
            if (imagem != null) await Gravar(cn, "imagemblob", imagem, empresa);
        }

        private static async Task Gravar(SqliteConnection cn, string coluna, byte[] dados, string empresa)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE empresas SET " + coluna + "=$dados WHERE empresa=$empresa";
            cmd.Parameters.AddWithValue("$dados", dados);
            cmd.Parameters.AddWithValue("$empresa", empresa);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}

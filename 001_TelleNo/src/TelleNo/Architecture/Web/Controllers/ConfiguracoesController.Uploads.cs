using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace TelleNo.Architecture.Web.Controllers
{
    // Helpers of the upload actions (UploadAssetsMaster, Uploadtermo, Uploadarq), written from
    // their callers.
    public partial class ConfiguracoesController
    {
        /// <summary>Sub folder of the uploaded images: the logged-in user's login.</summary>
        private string usuario => Session("login");

        /// <summary>A key of the current settings (Config.db table <c>config</c>).</summary>
        private string le_config_atual(string chave)
        {
            DataTable ctela = ExecutaSQLDataTable("Select * from config", fconexaoc(), "sqlite", "", "", 0, null, "", false);
            return le_config(chave, ctela, "key", "value");
        }

        /// <summary>The master upload password is configured when the settings hold its SHA-256 hash (key <c>senhamaster_upload</c>).</summary>
        private bool HasMasterUploadConfiguration() => !string.IsNullOrWhiteSpace(le_config_atual("senhamaster_upload"));

        private bool VerifyMaster(string provided)
        {
            string hash = le_config_atual("senhamaster_upload");
            if (string.IsNullOrWhiteSpace(hash) || string.IsNullOrEmpty(provided)) return false;
            string got = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provided)));
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(got.ToLowerInvariant()), Encoding.ASCII.GetBytes(hash.Trim().ToLowerInvariant()));
        }

        /// <summary>Files already in the upload folder without a row get one, so the 20-file count sees them.</summary>
        private void MigrateLegacyUploadFiles()
        {
            foreach (string f in Directory.GetFiles(ArquivoItem.UploadDir))
            {
                if (ArquivoItem.ExistsPath(f)) continue;
                new ArquivoItem
                {
                    Id = Guid.NewGuid().ToString(),
                    UploadDate = new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(f)),
                    FileName = Path.GetFileName(f),
                    FilePath = f,
                    RelativePath = Path.GetRelativePath(Path.Combine(mpathr(), "wwwroot"), f),
                    UploadedBy = "master"
                }.Save();
            }
        }
    }
}

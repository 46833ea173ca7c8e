/*
 * Serves and replaces dashboard files kept under the base directory returned by mpathr(). GetFile
 * reads a file from its temp folder. ImportarDashboards saves each upload to that temp folder,
 * clears the .xml files in Dashboards, unzips the upload there and deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    using Path = System.IO.Path;
    public partial class ViewAplicativosController : BaseController
    {
        private IHttpContextAccessor _httpContextAccessor;
        private bool EhRequisicaoApp()
        {
            // A trimmed "app" value of any case matches, e.g. "?app= TRUE "; a missing key gives
            // an empty string and false.
            return Request.Query["app"].ToString().Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        private bool EhRequisicaoIPhone()
        {
            // A null context or request gives an empty string, so the check returns false instead
            // of throwing.
            string userAgent = HttpContext?.Request?.Headers["User-Agent"].ToString() ?? "";
            return userAgent.Contains("iphone", StringComparison.OrdinalIgnoreCase) ||
                   userAgent.Contains("ipad", StringComparison.OrdinalIgnoreCase) ||
                   userAgent.Contains("ipod", StringComparison.OrdinalIgnoreCase);
        }
        public ViewAplicativosController(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }
        [HttpGet]
        public IActionResult GetFile([FromQuery] string filename)
        {
            // Keeps only the last path segment, so "../x/a.zip" is looked up as "a.zip" under
            // temp.
            filename = Path.GetFileName(filename);
            if (System.IO.File.Exists(mpathr() + "/temp/" + filename))
            {
                // Realiza a leitura do arquivo
                byte[] fileBytes = System.IO.File.ReadAllBytes(mpathr() + "/temp/" + filename);
                MemoryStream stream = new MemoryStream(fileBytes);
                // The whole file is read into memory and labelled application/zip whatever its
                // extension.
                return new FileStreamResult(stream, "application/zip");
            }
            else
            {
                return NotFound("Arquivo não encontrado.");
            }
        }
        // "Importar" and the application import "importar" (ViewAplicativosController.Importacao.cs) are one
        // route to MVC (action names match without case), so this dashboards import has its own.
        [HttpPost]
        [ActionName("ImportarDashboards")]
        public async Task<IActionResult> Importar()
        {
            var files = Request.Form.Files;
            var appDataTemp = mpathr();
            foreach (var file in files)
            {
                // Determina o caminho onde o arquivo será salvo
                var tempPath = Path.Combine(appDataTemp + "/temp", Path.GetFileName(file.FileName));
                // Salva o arquivo no sistema de arquivos
                using (var stream = new FileStream(tempPath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }
                // Runs once per upload, so .xml files unpacked from an earlier archive in the same
                // request are removed before the next one is extracted.
                ExcluiTodasDashboards(appDataTemp + "/Dashboards");
                ZipFile.ExtractToDirectory(tempPath, appDataTemp + "/Dashboards");
                // If extraction throws, this line is not reached and the upload stays in temp.
                System.IO.File.Delete(tempPath);
            }
            return Ok(new { message = "Arquivo recebido e salvo com sucesso!" });
        }

        private void ExcluiTodasDashboards(string path)
        {
            var diretorio = new DirectoryInfo(path);
            IEnumerable<FileInfo> files = diretorio.EnumerateFiles("*.*");
            foreach (var file in files)
            {
                // Extension includes the dot, so ".xml" matches and ".txt" does not.
                if (file.Extension.Contains(".xml"))
                {
                    file.Delete();
                }
            }
        }
    }
}

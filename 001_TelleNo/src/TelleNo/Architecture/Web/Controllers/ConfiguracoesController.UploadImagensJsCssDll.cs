/*
 * Three controller actions receive multipart uploads and write the posted files into the
 * application's directory tree. uploadimagens checks an administrator session flag. It stores only
 * the first posted image under wwwroot/images and records its web path in config_imagens.ini,
 * keyed by the tipo query value. uploadjscss and uploaddll require the login "master". The first
 * writes .js and .css files under the web root through a temporary file; the second hands .dll,
 * .js and .css files to sobe. uploadimagens and uploaddll answer with a JSON field erro that is
 * true on success and false on every failure.
 */
#pragma warning disable CS0067
#pragma warning disable CS0168
#pragma warning disable CS0169
#pragma warning disable CS0219
#pragma warning disable CS0414
using BIWebIA;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Net.Http.Headers;


namespace TelleNo.Architecture.Web.Controllers;


public partial class ConfiguracoesController : BaseController
{

    public async Task<IActionResult> uploadimagens()
    {
        // Non-admins get an ordinary 200 JSON reply with erro false, not an HTTP error status.
        if (Session("adm") != "sim")
            return Json(new { erro = false, msg = "Acesso permitido somente ao administrador." });

        try
        {
            if (Request.Form.Files.Count > 0)
            {


                // Only the first posted file is handled; any further files are ignored.
                var uploadFile = Request.Form.Files[0];

                // GetFileName drops any directory part of the client-supplied name, and the dot
                // checks reject names that would point at a directory.
                var fileName = Path.GetFileName(uploadFile.FileName ?? string.Empty);
                if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                {
                    return Json(new
                    {
                        erro = false,
                        msg = "Selecione um arquivo!"
                    });
                }

                // The comparison is case-insensitive, so "logo.PNG" passes and is stored as
                // wwwroot/images/logo.PNG, with "/images/logo.PNG" written to the ini.
                var extImg = Path.GetExtension(fileName).ToLowerInvariant();
                if (extImg != ".png" && extImg != ".jpg" && extImg != ".jpeg" && extImg != ".gif" &&
                    extImg != ".bmp" && extImg != ".ico" && extImg != ".webp")
                {
                    return Json(new
                    {
                        erro = false,
                        msg = "Somente arquivos de imagem são permitidos!"
                    });
                }

                // tipo becomes the ini key and is read straight from the query string.
                var tipo = Request.Query["tipo"];

                var arquivos = new List<string>();

                if (!Directory.Exists(mpathr() + "/wwwroot/images/"))
                    CreateDirectory1(mpathr() + "/wwwroot/images/");

                var pthr = mpathr() + "/wwwroot/images/" + fileName;

                arquivos.Add(pthr);

                // The ini entry is written before sobe runs, so it stays changed even when the
                // upload then reports an error.
                cwrite(mpathr() + "/config_imagens.ini", tipo, "/images/" + fileName, mpath(""));
                // sobe yields an empty string on success; any other text is passed back as the
                // error message.
                var erro = sobe(pthr, uploadFile).Result;
                if (erro != "")
                {
                    return Json(new
                    {
                        erro = false,
                        msg = traduz("Erro ao subir imagem: " + erro)
                    });
                }

                return Ok(new
                {
                    erro = true

                });

            }

            return Json(new
            {
                erro = false,
                msg = "Selecione um arquivo!"
            });
        }
        catch (Exception e)
        {
            // Any exception becomes a JSON reply carrying its message.
            return Json(new
            {
                erro = false,
                msg = e.Message
            });
        }
    }



    public async Task<IActionResult> uploadjscss()
{
    // The check is an exact, case-sensitive match on "master"; a missing login becomes empty and
    // is refused with 403.
    var login = ContextManager.GetValue("login") ?? string.Empty;

    if (!string.Equals(login, "master", StringComparison.Ordinal))
        return StatusCode(403, new { ok = false, msg = "Acesso permitido somente ao usuário master." });

    if (!Request.HasFormContentType || Request.Form.Files.Count == 0)
        return BadRequest(new { ok = false, msg = "Selecione ao menos um arquivo .js ou .css." });

    const long maxFileSize = 5L * 1024L * 1024L; // 5 MB

    // Files go under the hosting environment's web root, or under mpathr()/wwwroot when that root
    // is not set.
    var webRoot = !string.IsNullOrWhiteSpace(_env.WebRootPath)
        ? Path.GetFullPath(_env.WebRootPath)
        : Path.GetFullPath(Path.Combine(mpathr(), "wwwroot"));

    var arquivos = new List<string>();

    foreach (var uploadFile in Request.Form.Files)
    {
        var fileName = Path.GetFileName(uploadFile.FileName ?? string.Empty);
        var ext = Path.GetExtension(fileName).ToLowerInvariant();

        // Aceita somente JS/CSS e evita caminho, barra, path traversal, byte NUL etc.
        if ((ext != ".js" && ext != ".css") ||
            !System.Text.RegularExpressions.Regex.IsMatch(fileName, @"^[A-Za-z0-9._-]+$"))
        {
            // Validation runs per file inside the loop, so files accepted before a rejected one
            // are already written when the 400 is returned.
            return BadRequest(new { ok = false, msg = "Envie somente arquivos .js ou .css com nome simples." });
        }

        // Empty files are refused too; the limit is 5,242,880 bytes.
        if (uploadFile.Length <= 0 || uploadFile.Length > maxFileSize)
        {
            return BadRequest(new { ok = false, msg = $"O arquivo {fileName} deve possuir no máximo 5 MB." });
        }

        var sourceDir = (ext == ".js") ? "js" : "css";
        var destDir = Path.GetFullPath(Path.Combine(webRoot, sourceDir));
        Directory.CreateDirectory(destDir);

        var destPath = Path.GetFullPath(Path.Combine(destDir, fileName));
        // The trailing separator makes a path under a sibling folder such as js2 fail the prefix
        // test for js.
        var allowedPrefix = destDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!destPath.StartsWith(allowedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { ok = false, msg = "Nome de arquivo inválido." });
        }

        // The GUID suffix keeps concurrent uploads of the same name from sharing a temporary file,
        // and CreateNew throws rather than reuse one.
        var tempPath = destPath + ".upload-" + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // Grava em temporário e só substitui o arquivo real ao final; evita arquivo parcial.
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await uploadFile.CopyToAsync(stream);
            }

            // Overwrite is true, so an existing file of the same name is replaced.
            System.IO.File.Move(tempPath, destPath, true);
        }
        finally
        {
            // After a successful Move the temp path no longer exists, so this only removes a file
            // left by a failed copy or move.
            if (System.IO.File.Exists(tempPath))
                System.IO.File.Delete(tempPath);
        }

        arquivos.Add(sourceDir + "/" + fileName);
    }

    // One log entry covers the whole request and lists the relative paths, e.g. "js/app.js,
    // css/site.css".
    grava_log_operacoes(login, "Funcionalidades", ContextManager.GetValue("lempresa") ?? string.Empty,
        "Upload JS/CSS", string.Join(", ", arquivos));

    // The message is singular for one file and counted otherwise: three files give "3 arquivos
    // enviados com sucesso."
    return Ok(new
    {
        ok = true,
        msg = arquivos.Count == 1 ? "Arquivo enviado com sucesso." : $"{arquivos.Count} arquivos enviados com sucesso.",
        arquivos
    });
}

    public async Task<IActionResult> uploaddll()
    {
        var login = ContextManager.GetValue("login") ?? string.Empty;
        if (!string.Equals(login, "master", StringComparison.Ordinal))
            return Json(new { erro = false, msg = "Acesso permitido somente ao usuário master." });

        try
        {
            if (Request.Form.Files.Count > 0)
{
    // Files are sent to sobe one by one; the first failure returns at once, leaving earlier files
    // already written.
    for (int i = 0, loopTo = Request.Form.Files.Count - 1; i <= loopTo; i++)
    {
        var uploadFile = Request.Form.Files[i];

        var fileName = Path.GetFileName(uploadFile.FileName ?? string.Empty);
        if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
        {
            return Json(new
            {
                erro = false,
                msg = "Somente arquivos dll,css e js são permitidos upload!"
            });
        }

        var ext = Path.GetExtension(fileName);
        // The extension test is case-sensitive, so "Lib.DLL" is refused.
        if (ext != ".dll" & ext != ".css" & ext != ".js")
        {
            // The one exception is a file named exactly BIWebIA with no extension, accepted only
            // when IsLinux() is true.
            if (IsLinux() == false || fileName != "BIWebIA")
            {
                return Json(new
                {
                    erro = false,
                    msg = "Somente arquivos dll,css e js são permitidos upload!"
                });
            }
        }

        var arquivos = new List<string>();

        var pthr = "";
        // .dll files and BIWebIA are written directly into the mpathr() root.
        if (ext == ".dll" || fileName == "BIWebIA")
            pthr = mpathr() + "/" + fileName;
        else if (ext == ".js")
            pthr = mpathr() + "/wwwroot/Content/" + fileName;
        else if (ext == ".css")
            pthr = mpathr() + "/wwwroot/css/" + fileName;

        var erro = sobe(pthr, uploadFile).Result;
        if (erro != "")
        {
            return Json(new
            {
                erro = false,
                msg = traduz("Erro ao subir: " + erro)
            });
        }
    }

    // erro true means every posted file was stored.
    return Json(new
    {
        erro = true
    });
}
                       // Reached only when the request carried no file.
                       return Json(new
                    {
                        erro = false,
                         });
        }
        catch (Exception)
        {
            // Exceptions become a bare erro false reply with no message.
            return Json(new
            {
                erro = false
            });
        }
    }

}

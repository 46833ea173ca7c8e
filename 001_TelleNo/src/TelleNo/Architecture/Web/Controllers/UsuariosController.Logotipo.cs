/*
 * Takes an uploaded image for a user named in the query string, saves it under wwwroot/images and
 * stores its file name against that user in SQLite. Every outcome is JSON with sucesso and, on
 * failure, a translated erro; any exception gives sucesso false alone.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class UsuariosController : BaseController
    {
        public async Task<IActionResult> subelogou()
        {
            try
            {
                // Only the first uploaded file is used; with none, the indexer throws and the
                // catch answers.
                var file = Request.Form.Files[0];

                var newFile = new List<string>();
                // GetFileName drops any directory part, so "a/b/logo.png" becomes "logo.png"; a
                // null name becomes empty and is rejected.
                var nomeArquivo = Path.GetFileName(file.FileName ?? "");
                if (string.IsNullOrWhiteSpace(nomeArquivo) || nomeArquivo == "." || nomeArquivo == ".."
                    || nomeArquivo.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return Json(new { sucesso = false, erro = traduz("Erro ao subir imagem: nome de arquivo inválido") });
                }
                var pastaImagens = Path.GetFullPath(mpathr() + "/wwwroot/images/");
                var fname = mpathr() + "/wwwroot/images/" + nomeArquivo;
                // The resolved path must still fall inside the images folder, compared ignoring
                // case.
                if (!Path.GetFullPath(fname).StartsWith(pastaImagens, StringComparison.OrdinalIgnoreCase))
                {
                    return Json(new { sucesso = false, erro = traduz("Erro ao subir imagem: nome de arquivo inválido") });
                }
                var usuario = Request.Query["nome"];

                newFile.Add(fname.ToString());

               

                var retorno = sobe(fname, file).Result;
                // An empty string from sobe means success; any other text is reported as the
                // error.
                if (retorno != "")
                {
                    return Json(new { sucesso = false, erro = traduz("Erro ao subir imagem: " + retorno) });
                }

                // Doubling single quotes turns O'Neil into O''Neil, keeping it inside the SQL
                // literal.
                var sqlinsert = "Insert into usuarios (nome) values ('" + usuario.ToString().Replace("'", "''") + "')";

                var res = rodascalar(sqlinsert, fconexaou(), "sqlite");

                var sqlupdate = "Update usuarios set logo='" + nomeArquivo.Replace("'", "''") + "' where usuario='" + usuario.ToString().Replace("'", "''") + "'";

                var res2 = rodascalar(sqlupdate, fconexaou(), "sqlite");

                if (res2 == "")
                {
                    return Ok(new { sucesso = true });
                }
                else {
                    return Json(new { sucesso = false, erro = traduz("Erro ao subir imagem: " + res2) });
                }
            }
            catch (Exception)
            {
                return Json(new { sucesso = false });
            }
        }
    }
}

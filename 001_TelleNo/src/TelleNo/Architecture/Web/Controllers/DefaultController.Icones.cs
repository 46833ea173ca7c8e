/*
 * Uploads an icon image and records it against a module, and also offers a helper that finds a
 * JSON field by a normalized name. Importaiconesw first writes the first posted file into
 * wwwroot/images. It then updates the aplicativos row for the module named in the query string and
 * the current company. Both steps report failure as non-empty text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using BIWebIA;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultController : BaseController
    {
        internal static JObject BuscarCampoPorNome(JArray arr, string nome)
        {
            // The key and each candidate's "name" both go through NormalizarNomeCampo, so a match
            // follows that normalization. A blank key returns null instead of matching a blank
            // name.
            var nomeKey = NormalizarNomeCampo(nome);
            if (string.IsNullOrWhiteSpace(nomeKey))
                return null;

            // Items that are not objects are skipped, and the first match wins when names repeat.
            return arr
                .OfType<JObject>()
                .FirstOrDefault(f =>
                    NormalizarNomeCampo(f["name"]?.ToString()) == nomeKey);
        }

        public async Task<IActionResult> Importaiconesw()
        {
            try
            {
                // Only the first uploaded file is used. With no files this throws, and the catch
                // returns a bare false.
                var ff = Request.Form.Files[0];
                List<string> exp = new();
                var cia = ContextManager.GetValue("lempresa") ?? String.Empty;
                var pasta = mpathr() + "/wwwroot/images/";
                var nomeArquivo = Path.GetFileName(ff.FileName ?? string.Empty);
                var destino = pasta + nomeArquivo;
                // Comparing full paths rejects empty, "." and ".." names, and any name that would
                // resolve outside the images folder.
                if (string.IsNullOrEmpty(nomeArquivo) || nomeArquivo == "." || nomeArquivo == ".." ||
                    !Path.GetFullPath(destino).StartsWith(Path.GetFullPath(pasta), StringComparison.Ordinal))
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Erro ao subir imagem: nome de arquivo inválido")));
                var modulo = Request.Query["nome"];
                exp.Add(destino);
                string txtproc = sobe(destino, ff).Result;

                if (txtproc != "")
                    return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Erro ao subir imagem: " + txtproc)));

                // Single quotes are doubled so that each value stays inside its SQL literal.
                string sSql = "Update aplicativos set image='" + nomeArquivo.Replace("'", "''") + "' where modulo='" + modulo.ToString().Replace("'", "''") + "' and empresa='" + cia.Replace("'", "''") + "'";
                string txt = rodascalar(sSql, fconexaoap(), "sqlite")!;

                if (txt == "") return Ok(new RespostaStatus<bool>(true));

                return Json(new RespostaStatusMensagem<bool, string>(false, traduz("Erro ao subir imagem: " + txt)));
            }
            catch (Exception ex)
            {
                return Json(new RespostaStatus<bool>(false));
            }
        }
    }
}

/*
 * Handles per-document permissions and edits for stored PDF upload records, all read with
 * LerRegistros and written back with SalvarRegistros while holding PdfAnalysisStoreLock.
 * AcessoCentralContabil turns a record and login into a PdfDocumentAccess, or null to deny, and
 * the note, analysis and image endpoints check its flags before acting. The personalization upload
 * checks ownership under the lock, writes the image file outside it, then re-reads the record
 * under the lock to swap the image reference and deletes the replaced file afterwards. Note and
 * analysis edits and personalization changes call MarcarCentralContabilComoRascunho before saving,
 * and SalvarAcessosCentralContabil replaces a company's list of end users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController
    {
        /// <summary>
        /// Returns null to deny access. A blank Empresa or Projeto on the record matches any
        /// session company or project, while a filled one must equal the session value ignoring
        /// case. Managers get role "administrador" and operators get role "contabil", with the same
        /// full set of flags. Other users are let in only when the record is published and they
        /// belong to its company folder, and their flags come from
        /// AcessoUsuarioFinalCentralContabil.
        /// </summary>
        private PdfDocumentAccess AcessoCentralContabil(PdfUploadRecord registro, string usuario)
        {
            if (registro == null || string.IsNullOrWhiteSpace(usuario)) return null;
            var empresa = (Session("lempresa") ?? "").Trim();
            var projeto = ProjetoCentralContabil();
            if (!string.IsNullOrWhiteSpace(registro.Empresa) && !string.Equals(registro.Empresa, empresa, StringComparison.OrdinalIgnoreCase)) return null;
            if (!string.IsNullOrWhiteSpace(registro.Projeto) && !string.Equals(registro.Projeto, projeto, StringComparison.OrdinalIgnoreCase)) return null;

            if (PodeGerenciarUsuariosContabeisCentralContabil())
                return new PdfDocumentAccess { Login = usuario, Papel = "administrador", VerDocumento = true, VerIndicadores = true, VerResumo = true, VerApresentacao = true, EditarNotas = true, Reprocessar = true, GerarApresentacao = true };
            var operador = OperadorCentralContabil(usuario);
            if (operador)
                return new PdfDocumentAccess { Login = usuario, Papel = "contabil", VerDocumento = true, VerIndicadores = true, VerResumo = true, VerApresentacao = true, EditarNotas = true, Reprocessar = true, GerarApresentacao = true };
            // C# lock is re-entrant for the same thread, so callers that already hold
            // PdfAnalysisStoreLock, such as SalvarNotaCentralContabil, can call this method
            // without deadlocking.
            lock (PdfAnalysisStoreLock)
            {
                if (!registro.Publicado || !UsuarioFinalEmpresaCentralContabil(usuario.Trim(), registro.EmpresaPastaId))
                    return null;
            }
            return AcessoUsuarioFinalCentralContabil(usuario.Trim());
        }

        /// <summary>
        /// Maps a note to the JSON shape the client reads. A null note gives null, a null text or
        /// user gives "", and an unset DataHora (DateTime default) gives an empty date string
        /// instead of 01/01/0001.
        /// </summary>
        private static object NotaCentralContabilDto(PdfAccountantNote nota)
        {
            return nota == null ? null : new
            {
                texto = nota.Texto ?? "",
                usuario = nota.Usuario ?? "",
                dataHora = nota.DataHora == default ? "" : nota.DataHora.ToString("dd/MM/yyyy HH:mm")
            };
        }

        [HttpPost]
        public async Task<IActionResult> SalvarPersonalizacaoCentralContabil([FromForm] string docId, [FromForm] string empresaDocumento, [FromForm] string nomeAmigavel, [FromForm] bool removerImagem, [FromForm] IFormFile imagem)
        {
            if (string.IsNullOrWhiteSpace(docId)) return BadRequest("Documento inválido.");
            empresaDocumento = (empresaDocumento ?? "").Trim();
            nomeAmigavel = (nomeAmigavel ?? "").Trim();
            if (empresaDocumento.Length > 180) return BadRequest("O nome da empresa deve ter no máximo 180 caracteres.");
            if (nomeAmigavel.Length > 180) return BadRequest("O nome amigável deve ter no máximo 180 caracteres.");

            string imagemFisicaNova = "", imagemOriginalNova = "";
            // Checks ownership before anything is written to disk, so a rejected caller never
            // leaves an image file in the upload folder.
            lock (PdfAnalysisStoreLock)
            {
                var existente = LerRegistros().FirstOrDefault(item => item.Id == docId);
                if (existente == null) return NotFound("Documento não encontrado.");
                if (!string.Equals(existente.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) && !OperadorCentralContabil(Session("login")))
                    return StatusCode(403, "Somente o proprietário pode alterar a personalização.");
            }

            if (imagem != null && imagem.Length > 0)
            {
                // The limit is 5 * 1024 * 1024 = 5,242,880 bytes. An empty upload (Length 0) is
                // treated as no new image.
                if (imagem.Length > 5 * 1024 * 1024)
                    return BadRequest("A imagem deve ter no máximo 5 MB.");

                var extensao = Path.GetExtension(Path.GetFileName(imagem.FileName ?? "")).ToLowerInvariant();
                // Lists the leading bytes expected for each allowed extension. The extension
                // decides which signature the content must match, so a file with the wrong content
                // for its extension is refused.
                var assinaturas = new Dictionary<string, byte[][]>(StringComparer.OrdinalIgnoreCase)
                {
                    [".png"] = new[] { new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A } },
                    [".jpg"] = new[] { new byte[] { 0xFF, 0xD8, 0xFF } },
                    [".jpeg"] = new[] { new byte[] { 0xFF, 0xD8, 0xFF } },
                    [".webp"] = new[] { System.Text.Encoding.ASCII.GetBytes("RIFF") }
                };
                if (!assinaturas.TryGetValue(extensao, out var assinaturasEsperadas))
                    return BadRequest("Envie uma imagem PNG, JPG ou WEBP.");

                using (var leitura = imagem.OpenReadStream())
                {
                    var cabecalho = new byte[12];
                    // A single read can return fewer than 12 bytes for a short file. The lidos
                    // checks below reject any file too short to hold a whole signature.
                    var lidos = await leitura.ReadAsync(cabecalho, 0, cabecalho.Length);
                    var confere = assinaturasEsperadas.Any(assinatura => lidos >= assinatura.Length && assinatura.SequenceEqual(cabecalho.Take(assinatura.Length)));
                    if (extensao == ".webp")
                        confere = confere && lidos >= 12 && System.Text.Encoding.ASCII.GetString(cabecalho, 8, 4) == "WEBP";
                    if (!confere)
                        return BadRequest("O conteúdo do arquivo não corresponde a uma imagem válida.");
                }

                // The stored name is a random GUID plus the checked extension, so the client's
                // file name never becomes part of a disk path. The original name is kept only for
                // display.
                imagemFisicaNova = "central_marca_" + Guid.NewGuid().ToString("N") + extensao;
                imagemOriginalNova = Path.GetFileName(imagem.FileName ?? ("imagem" + extensao));
                var caminhoNovo = Path.Combine(mpath(""), "upload", imagemFisicaNova);
                Directory.CreateDirectory(Path.GetDirectoryName(caminhoNovo));
                using (var saida = System.IO.File.Create(caminhoNovo))
                {
                    await imagem.CopyToAsync(saida);
                }
            }

            string imagemAnterior = "";
            PdfUploadRecord record;
            // Re-reads the record because the lock was released while the file was written. If the
            // record was removed or ownership changed in the meantime, 409 is returned.
            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                record = registros.FirstOrDefault(item => item.Id == docId);
                if (record == null || (!string.Equals(record.Usuario, Session("login"), StringComparison.OrdinalIgnoreCase) && !OperadorCentralContabil(Session("login"))))
                    return StatusCode(409, "O documento não está mais disponível para alteração.");
                record.EmpresaDocumento = empresaDocumento;
                record.NomeAmigavel = nomeAmigavel;
                MarcarCentralContabilComoRascunho(record);
                // With removerImagem and no new upload, the image fields become empty strings,
                // which clears the image. A new upload replaces the image whatever removerImagem
                // says. Without either, the current image is kept and imagemAnterior stays empty.
                if (removerImagem || !string.IsNullOrWhiteSpace(imagemFisicaNova))
                {
                    imagemAnterior = record.ImagemApresentacao ?? "";
                    record.ImagemApresentacao = imagemFisicaNova;
                    record.NomeImagemApresentacao = imagemOriginalNova;
                }
                SalvarRegistros(registros);
            }

            // The old file is deleted only after the record is saved, and only when its name
            // differs from the new one. Path.GetFileName drops any directory part of the stored
            // value, and an IOException during deletion is ignored.
            if (!string.IsNullOrWhiteSpace(imagemAnterior) && !string.Equals(imagemAnterior, imagemFisicaNova, StringComparison.OrdinalIgnoreCase))
            {
                var caminhoAnterior = Path.Combine(mpath(""), "upload", Path.GetFileName(imagemAnterior));
                try { if (System.IO.File.Exists(caminhoAnterior)) System.IO.File.Delete(caminhoAnterior); } catch (IOException) { }
            }
            return Ok(new { ok = true, nome = record.EmpresaDocumento, titulo = record.NomeAmigavel, imagem = record.NomeImagemApresentacao, temImagem = !string.IsNullOrWhiteSpace(record.ImagemApresentacao) });
        }

        [HttpGet]
        public IActionResult ImagemApresentacaoCentralContabil(string docId)
        {
            var registro = LerRegistros().FirstOrDefault(item => item.Id == docId);
            var access = AcessoCentralContabil(registro, Session("login"));
            if (registro == null || access == null || !access.VerApresentacao) return NotFound();
            var arquivo = Path.GetFileName(registro.ImagemApresentacao ?? "");
            var caminho = Path.Combine(mpath(""), "upload", arquivo);
            if (string.IsNullOrWhiteSpace(arquivo) || !System.IO.File.Exists(caminho)) return NotFound();
            // The content type comes from the extension: .png and .webp map directly, and anything
            // else is sent as image/jpeg. Responses may be kept in a private cache for 300
            // seconds.
            var contentType = Path.GetExtension(arquivo).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "image/jpeg"
            };
            Response.Headers.CacheControl = "private, max-age=300";
            return PhysicalFile(caminho, contentType);
        }

        [HttpPost]
        public IActionResult SalvarNotaCentralContabil([FromBody] CentralContabilNotaRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.DocId)) return BadRequest("Documento inválido.");
            var tipo = (request.Tipo ?? "").Trim().ToLowerInvariant();
            if (tipo != "indicador" && tipo != "resumo" && tipo != "indicadores") return BadRequest("Tipo de nota inválido.");
            var texto = (request.Texto ?? "").Trim();
            if (texto.Length > 5000) return BadRequest("A nota deve ter no máximo 5.000 caracteres.");
            if (tipo == "indicador" && string.IsNullOrWhiteSpace(request.IndicadorKey)) return BadRequest("Indicador inválido.");

            PdfAccountantNote nota;
            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                var registro = registros.FirstOrDefault(r => r.Id == request.DocId);
                // Access is checked inside the lock against the same list that will be saved, so
                // the permission check and the write use one consistent read.
                var access = AcessoCentralContabil(registro, Session("login"));
                if (registro == null || access == null) return NotFound("Documento não encontrado.");
                if (!access.EditarNotas) return StatusCode(403, "Sem permissão para editar notas.");

                // The note object is built even for empty text. The response then returns it with
                // empty texto, while the record stores null or drops the key.
                nota = new PdfAccountantNote { Texto = texto, Usuario = Session("login"), DataHora = DateTime.Now };
                if (tipo == "resumo")
                {
                    if (request.Interna)
                        registro.NotaResumoInterna = texto.Length == 0 ? null : nota;
                    else
                        registro.NotaResumoContador = texto.Length == 0 ? null : nota;
                }
                else if (tipo == "indicadores")
                {
                    if (request.Interna)
                        registro.NotaIndicadoresGeralInterna = texto.Length == 0 ? null : nota;
                    else
                        registro.NotaIndicadoresGeral = texto.Length == 0 ? null : nota;
                }
                else
                {
                    // The per-indicator dictionaries are created on first use with
                    // case-insensitive keys, so "Liquidez" and "liquidez" address the same note.
                    // Keys are trimmed before use.
                    var notas = request.Interna ? (registro.NotasInternasIndicadores ?? (registro.NotasInternasIndicadores = new Dictionary<string, PdfAccountantNote>(StringComparer.OrdinalIgnoreCase)))
                                                : (registro.NotasIndicadores ?? (registro.NotasIndicadores = new Dictionary<string, PdfAccountantNote>(StringComparer.OrdinalIgnoreCase)));
                    var chave = request.IndicadorKey.Trim();
                    if (texto.Length == 0) notas.Remove(chave); else notas[chave] = nota;
                }
                SalvarRegistros(registros);
            }
            return Ok(new { ok = true, nota = NotaCentralContabilDto(nota) });
        }

        [HttpPost]
        public IActionResult SalvarEdicaoAnaliseCentralContabil([FromBody] CentralContabilEdicaoAnaliseRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.DocId)) return BadRequest("Documento inválido.");
            var modo = (request.Modo ?? "").Trim().ToLowerInvariant();
            if (modo != "indicadores" && modo != "executiva") return BadRequest("Aba inválida para edição.");
            if (string.IsNullOrWhiteSpace(request.Resultado) || request.Resultado.Length > 500000) return BadRequest("O conteúdo editado é inválido.");

            lock (PdfAnalysisStoreLock)
            {
                var registros = LerRegistros();
                var registro = registros.FirstOrDefault(item => item.Id == request.DocId);
                var access = AcessoCentralContabil(registro, Session("login"));
                if (registro == null || access == null) return NotFound("Documento não encontrado.");
                if (!access.EditarNotas) return StatusCode(403, "Sem permissão para editar a análise.");
                var analysis = (registro.Analises ?? new List<PdfAnalysisRecord>())
                    .Where(item => string.Equals(item.Modo, modo, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(item => item.DataHora)
                    .FirstOrDefault();
                if (analysis == null) return NotFound("A análise desta aba ainda não foi gerada.");

                Newtonsoft.Json.Linq.JObject original;
                Newtonsoft.Json.Linq.JObject editado;
                // Both JSON texts must parse as objects. Any parse failure, including a JSON array
                // or a bare value, gives 400. A null stored result is treated as an empty object.
                try
                {
                    original = Newtonsoft.Json.Linq.JObject.Parse(analysis.Resultado ?? "{}");
                    editado = Newtonsoft.Json.Linq.JObject.Parse(request.Resultado);
                }
                catch
                {
                    return BadRequest("O conteúdo editado não possui um formato válido.");
                }

                if (modo == "indicadores")
                {
                    var originais = original["indicators"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    var editados = editado["indicators"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                    if (editados.Count > 200)
                        return BadRequest("A análise pode ter no máximo 200 indicadores.");
                    // Stored indicators are grouped by ChaveIndicador into queues. Each edited
                    // indicator that is not manual takes the next stored one with the same key, so
                    // duplicates pair up in order. For example, stored [A1, A2, B] edited as [B,
                    // A, A] gives [B, A1, A2].
                    var fila = originais.OfType<Newtonsoft.Json.Linq.JObject>()
                        .GroupBy(ChaveIndicador, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => new Queue<Newtonsoft.Json.Linq.JObject>(group), StringComparer.OrdinalIgnoreCase);
                    var resultado = new Newtonsoft.Json.Linq.JArray();
                    foreach (var item in editados.OfType<Newtonsoft.Json.Linq.JObject>())
                    {
                        var manual = item.Value<bool?>("addedManually") ?? false;
                        // A manual indicator is rebuilt from name, category, insight and values
                        // only, with fixed status "neutral" and rating "regular". A blank name
                        // becomes "Novo indicador".
                        if (manual)
                        {
                            var nome = LimitarTexto(item["name"], 500);
                            if (string.IsNullOrWhiteSpace(nome)) nome = "Novo indicador";
                            var novo = new Newtonsoft.Json.Linq.JObject
                            {
                                ["name"] = nome,
                                ["category"] = LimitarTexto(item["category"], 300),
                                ["status"] = "neutral",
                                ["rating"] = "regular",
                                ["insight"] = LimitarTexto(item["insight"], 8000),
                                ["editedManually"] = true,
                                ["addedManually"] = true
                            };
                            var valores = new Newtonsoft.Json.Linq.JArray();
                            // At most 60 values are read. Entries without a period are skipped,
                            // and value and formatted both receive the formatted text.
                            foreach (var valor in (item["values"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>().Take(60))
                            {
                                var periodo = LimitarTexto(valor["period"], 200);
                                if (string.IsNullOrWhiteSpace(periodo)) continue;
                                var formatado = LimitarTexto(valor["formatted"], 300);
                                valores.Add(new Newtonsoft.Json.Linq.JObject { ["period"] = periodo, ["value"] = formatado, ["formatted"] = formatado });
                            }
                            novo["values"] = valores;
                            resultado.Add(novo);
                            continue;
                        }

                        var nomeOriginal = ChaveIndicador(item);
                        // An edited item whose key has no stored indicator left is dropped. Stored
                        // indicators that no edited item claims are also removed, because
                        // resultado replaces the whole array.
                        if (!fila.TryGetValue(nomeOriginal, out var candidatos) || candidatos.Count == 0) continue;
                        // The stored indicator is deep-cloned so every stored field is kept and
                        // only insight can change. editedManually is set only when the insight
                        // text really differs, and a flag set earlier stays on the clone.
                        var indicator = (Newtonsoft.Json.Linq.JObject)candidatos.Dequeue().DeepClone();
                        var novaNota = LimitarTexto(item["insight"], 8000);
                        if (!string.Equals(LimitarTexto(indicator["insight"], 8000), novaNota, StringComparison.Ordinal))
                            indicator["editedManually"] = true;
                        indicator["insight"] = novaNota;
                        resultado.Add(indicator);
                    }
                    original["indicators"] = resultado;
                }
                else
                {
                    // Executive tab: title, summary, and the health label and summary are
                    // replaced. The health fields change only when both the stored and edited JSON
                    // have a healthAssessment object.
                    original["title"] = LimitarTexto(editado["title"], 500);
                    original["executiveSummary"] = LimitarTexto(editado["executiveSummary"], 20000);
                    if (original["healthAssessment"] is Newtonsoft.Json.Linq.JObject health &&
                        editado["healthAssessment"] is Newtonsoft.Json.Linq.JObject healthEditado)
                    {
                        health["label"] = LimitarTexto(healthEditado["label"], 200);
                        health["summary"] = LimitarTexto(healthEditado["summary"], 8000);
                    }
                    foreach (var propriedade in new[] { "alerts", "recommendations" })
                    {
                        var originais = original[propriedade] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                        var editados = editado[propriedade] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                        // Alerts and recommendations are replaced by position up to the shorter
                        // list, so their count cannot change. With 3 stored and 5 edited, the
                        // first 3 are replaced and the other 2 are ignored.
                        for (var i = 0; i < Math.Min(originais.Count, editados.Count); i++)
                            originais[i] = LimitarTexto(editados[i], 5000);
                    }
                }

                // The result is saved as compact JSON with editor and time recorded. The record
                // returns to draft, and the response carries the updated analysis for the client
                // to redraw.
                analysis.Resultado = original.ToString(Newtonsoft.Json.Formatting.None);
                analysis.EditadoManualmente = true;
                analysis.EditadoPor = Session("login");
                analysis.DataHoraEdicao = DateTime.Now;
                MarcarCentralContabilComoRascunho(registro);
                SalvarRegistros(registros);
                return Ok(new
                {
                    ok = true,
                    analise = new
                    {
                        id = analysis.Id,
                        nome = analysis.Nome,
                        modo = analysis.Modo,
                        tipoDocumento = analysis.TipoDocumento,
                        dataHora = analysis.DataHora.ToString("dd/MM/yyyy HH:mm"),
                        resultado = analysis.Resultado,
                        editadoManualmente = analysis.EditadoManualmente,
                        editadoPor = analysis.EditadoPor,
                        dataHoraEdicao = analysis.DataHoraEdicao?.ToString("dd/MM/yyyy HH:mm") ?? ""
                    }
                });
            }
        }

        [HttpPost]
        public IActionResult SalvarAcessosCentralContabil([FromBody] CentralContabilAcessosRequest request)
        {
            if (request == null) return BadRequest("Dados inválidos.");
            if (string.IsNullOrWhiteSpace(request.EmpresaId)) return BadRequest("Selecione uma empresa.");
            if (!OperadorCentralContabil(Session("login")))
                return StatusCode(403, "Somente o usuário contábil pode definir os usuários finais.");
            // Entries whose trimmed login fails the 1 to 100 character pattern are dropped without
            // an error. Duplicates, ignoring case, keep the last entry. Every kept login gets role
            // "final" with view-only flags, whatever flags the client sent.
            var acessos = (request.Acessos ?? new List<PdfDocumentAccess>())
                .Where(a => a != null && Regex.IsMatch((a.Login ?? "").Trim(), @"^[A-Za-z0-9@._-]{1,100}$"))
                .GroupBy(a => a.Login.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Last())
                .Select(a => new PdfDocumentAccess
                {
                    Login = a.Login.Trim(),
                    Papel = "final",
                    VerDocumento = true,
                    VerIndicadores = true,
                    VerResumo = true,
                    VerApresentacao = true,
                    EditarNotas = false,
                    Reprocessar = false,
                    GerarApresentacao = false
                }).ToList();
            // Logins that pass the pattern must appear among the users of type CLIENTE, compared
            // ignoring case. One unknown login rejects the whole request with 400 and saves
            // nothing.
            var loginsValidos = new HashSet<string>(
                UsuariosCentralContabil("")
                    .Where(item => string.Equals(item.Tipo, "CLIENTE", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.Login),
                StringComparer.OrdinalIgnoreCase);
            if (acessos.Any(item => !loginsValidos.Contains(item.Login)))
                return BadRequest("Selecione somente usuários ativos do tipo CLIENTE.");
            lock (PdfAnalysisStoreLock)
            {
                var empresas = LerEmpresasCentralContabil();
                var empresa = empresas.FirstOrDefault(item => string.Equals(item.Id, request.EmpresaId, StringComparison.OrdinalIgnoreCase));
                if (empresa == null) return NotFound("Empresa não encontrada.");
                // Only the login names are stored on the company. The view-only flags are built
                // just to shape the response.
                empresa.UsuariosFinais = acessos.Select(a => a.Login).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                SalvarEmpresasCentralContabil(empresas);
            }
            return Ok(new { ok = true, total = acessos.Count, acessos = acessos.Select(a => new { a.Login, papel = PapelAcessoCentralContabil(a), a.VerDocumento, a.VerIndicadores, a.VerResumo, a.VerApresentacao, a.EditarNotas, a.Reprocessar, a.GerarApresentacao }) });
        }
    }
}

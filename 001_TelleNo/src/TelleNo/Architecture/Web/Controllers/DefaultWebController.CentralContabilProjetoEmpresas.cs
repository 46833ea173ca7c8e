/*
 * Implements the admin and operator endpoints of the accounting hub: project branding with an
 * optional icon upload, the list of client logins allowed to act as accounting users, and the
 * companies, final users and months that group uploaded PDF documents. Project branding lives in
 * the `aplicativos` SQLite table, keyed by the session's company and the current project module.
 * The company, month and document data is read from and saved to files through the `Ler*` and
 * `Salvar*` helpers. Every read-modify-save of those files runs under `PdfAnalysisStoreLock`, so
 * two concurrent requests cannot overwrite each other's changes. Each action checks the caller's
 * role first and returns 403 before touching any data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        #region DefaultElementWeb

        [HttpPost]
        [RequestSizeLimit(3 * 1024 * 1024)]
        public async Task<IActionResult> SalvarConfiguracaoProjetoCentralContabil(
            [FromForm] string nomeAmigavel,
            [FromForm] string grupo,
            [FromForm] string marcaRelatorio,
            [FromForm] bool removerImagem,
            [FromForm] int larguraImagem,
            [FromForm] int alturaImagem,
            [FromForm] IFormFile imagem)
        {
            if (!PodeGerenciarUsuariosContabeisCentralContabil())
            {
                return StatusCode(403, "Somente o administrador pode personalizar o projeto.");
            }

            // The project is identified by the module and the session company together, and both
            // are needed for the SELECT and the UPDATE to hit a single row.
            string modulo = ProjetoCentralContabil();
            string empresa = (Session("lempresa") ?? "").Trim();
            nomeAmigavel = (nomeAmigavel ?? "").Trim();
            grupo = (grupo ?? "").Trim();
            marcaRelatorio = (marcaRelatorio ?? "").Trim();

            if (string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest("Projeto não identificado.");
            }

            if (nomeAmigavel.Length > 250)
            {
                return BadRequest("O nome amigável deve ter no máximo 250 caracteres.");
            }

            if (grupo.Length > 120)
            {
                return BadRequest("O grupo deve ter no máximo 120 caracteres.");
            }

            if (marcaRelatorio.Length > 80)
            {
                return BadRequest("A marca dos relatórios deve ter no máximo 80 caracteres.");
            }

            // Zero is accepted for width and height, so a client can send 0 for either dimension.
            if (larguraImagem < 0 || larguraImagem > 1200 || alturaImagem < 0 || alturaImagem > 1200)
            {
                return BadRequest("Largura e altura devem estar entre 0 e 1200 pixels.");
            }

            // These statements add the three columns the UPDATE below writes to. Their return
            // values are discarded, so whatever they report does not stop the save.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN imagewidth TEXT", fconexaoap(), "sqlite");
            rodascalar("ALTER TABLE aplicativos ADD COLUMN imageheight TEXT", fconexaoap(), "sqlite");
            rodascalar("ALTER TABLE aplicativos ADD COLUMN reportbrand TEXT", fconexaoap(), "sqlite");

            DataTable dt = ExecutaSQLDataTable($"SELECT image FROM aplicativos WHERE modulo='{EscaparSql(modulo)}' AND empresa='{EscaparSql(empresa)}'", fconexaoap(), "sqlite");
            if (dt == null || dt.Rows.Count == 0)
            {
                return NotFound("Projeto não encontrado.");
            }

            // The stored icon name is kept both as the default result and for the cleanup step
            // after the UPDATE. Unless a new file arrives or removal is requested, the icon stays
            // unchanged.
            string imagemAnterior = (dt.Rows[0]["image"]?.ToString() ?? "").Trim();
            string nomeImagemNova = imagemAnterior;

            // An uploaded file takes precedence over `removerImagem`; the removal flag only
            // applies when no non-empty file was sent.
            if (imagem != null && imagem.Length > 0)
            {
                if (imagem.Length > 2 * 1024 * 1024)
                {
                    return BadRequest("O ícone deve ter no máximo 2 MB.");
                }

                // Only the extension of the bare file name is used, lower-cased, so it can be
                // matched to an expected header and reused as the stored file's extension.
                string extensao = Path.GetExtension(Path.GetFileName(imagem.FileName ?? "")).ToLowerInvariant();
                var assinaturasPermitidas = new Dictionary<string, byte[][]>(StringComparer.OrdinalIgnoreCase)
                {
                    [".png"] = new[] { new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 } },
                    [".jpg"] = new[] { new byte[] { 255, 216, 255 } },
                    [".jpeg"] = new[] { new byte[] { 255, 216, 255 } },
                    [".webp"] = new[] { Encoding.ASCII.GetBytes("RIFF") }
                };

                if (!assinaturasPermitidas.TryGetValue(extensao, out var permitidas))
                {
                    return BadRequest("Envie um ícone PNG, JPG ou WEBP.");
                }

                await using (var leitura = imagem.OpenReadStream())
                {
                    // Twelve bytes is enough for the longest check, the WebP case, which needs 4
                    // bytes at offset 0 and 4 more at offset 8. `ReadAsync` may return fewer bytes
                    // than requested, so `lidos` is compared against each signature length, and a
                    // file shorter than its signature fails.
                    byte[] cabecalho = new byte[12];
                    int lidos = await leitura.ReadAsync(cabecalho, 0, cabecalho.Length);
                    bool assinaturaOk = permitidas.Any(assinatura =>
                        lidos >= assinatura.Length &&
                        cabecalho.Take(assinatura.Length).SequenceEqual(assinatura));

                    if (extensao == ".webp")
                    {
                        // A RIFF header alone could belong to other RIFF formats, so WebP also
                        // requires the ASCII text `WEBP` at bytes 8–11.
                        assinaturaOk = assinaturaOk && lidos >= 12 && Encoding.ASCII.GetString(cabecalho, 8, 4) == "WEBP";
                    }

                    if (!assinaturaOk)
                    {
                        return BadRequest("O arquivo enviado não contém uma imagem válida.");
                    }
                }

                // A fresh random name is used on each upload, so the new icon never overwrites the
                // old file. This is why the old file must be deleted separately further down.
                nomeImagemNova = "central_projeto_" + Guid.NewGuid().ToString("N") + extensao;
                string pastaImagens = Path.Combine(mpathr(), "wwwroot", "images");
                Directory.CreateDirectory(pastaImagens);
                string caminhoNovo = Path.Combine(pastaImagens, nomeImagemNova);
                await using (var saida = System.IO.File.Create(caminhoNovo))
                {
                    await imagem.CopyToAsync(saida);
                }
            }
            else if (removerImagem)
            {
                nomeImagemNova = "";
            }

            // The UPDATE rewrites every branding field at once, including the image name, which is
            // left unchanged, replaced or cleared. A non-empty string returned by `rodascalar` is
            // treated as the error message and sent back unchanged.
            string erro = rodascalar(
                $"UPDATE aplicativos SET amigavel='{EscaparSql(nomeAmigavel)}', lstgrupo='{EscaparSql(grupo)}', image='{EscaparSql(nomeImagemNova)}', " +
                $"imagewidth='{larguraImagem}', imageheight='{alturaImagem}', reportbrand='{EscaparSql(marcaRelatorio)}' " +
                $"WHERE modulo='{EscaparSql(modulo)}' AND empresa='{EscaparSql(empresa)}'",
                fconexaoap(),
                "sqlite");

            if (!string.IsNullOrWhiteSpace(erro))
            {
                return BadRequest(erro);
            }

            // The old icon is deleted only after the UPDATE succeeded, only if the name really
            // changed, and only if the file carries the `central_projeto_` prefix that this action
            // gives its uploads. Icons put in place by other means are therefore never removed.
            // `Path.GetFileName` keeps the delete inside the images folder even if the stored
            // value contains directory parts.
            if (!string.IsNullOrWhiteSpace(imagemAnterior) &&
                !string.Equals(imagemAnterior, nomeImagemNova, StringComparison.OrdinalIgnoreCase) &&
                Path.GetFileName(imagemAnterior).StartsWith("central_projeto_", StringComparison.OrdinalIgnoreCase))
            {
                string caminhoAntigo = Path.Combine(mpathr(), "wwwroot", "images", Path.GetFileName(imagemAnterior));
                try
                {
                    if (System.IO.File.Exists(caminhoAntigo))
                    {
                        System.IO.File.Delete(caminhoAntigo);
                    }
                }
                catch (IOException)
                {
                    // O registro já foi salvo; evitar falso erro se um relatório ainda estiver lendo a imagem antiga.
                }
            }

            return Ok(new
            {
                ok = true,
                modulo,
                nomeAmigavel,
                grupo,
                marcaRelatorio = string.IsNullOrWhiteSpace(marcaRelatorio) ? "MyBI" : marcaRelatorio,
                image = nomeImagemNova,
                imagewidth = larguraImagem,
                imageheight = alturaImagem,
                caminhoImagem = string.IsNullOrWhiteSpace(nomeImagemNova) ? "" : "/images/" + Uri.EscapeDataString(nomeImagemNova)
            });
        }

        [HttpPost]
        public IActionResult SalvarUsuariosContabeisCentralContabil([FromBody] CentralContabilUsuariosRequest request)
        {
            if (!PodeGerenciarUsuariosContabeisCentralContabil())
            {
                return StatusCode(403, "Somente um administrador pode definir os usuários contábeis.");
            }

            // The allowed set is every user of type CLIENTE returned by an unfiltered lookup,
            // compared case-insensitively.
            var clientesAtivos = UsuariosCentralContabil("")
                .Where(item => string.Equals(item.Tipo, "CLIENTE", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Login)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Blank entries are dropped, and the rest are trimmed and de-duplicated ignoring case.
            // For example, `[" ana", "ANA", ""]` becomes `["ana"]`. An empty or missing list is
            // valid and clears the selection, giving `total = 0`.
            var usuariosSelecionados = (request?.Logins ?? new List<string>())
                .Where(login => !string.IsNullOrWhiteSpace(login))
                .Select(login => login.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A single login that is not an active CLIENTE rejects the whole request, and nothing
            // is saved.
            if (usuariosSelecionados.Any(login => !clientesAtivos.Contains(login)))
            {
                return BadRequest("Selecione somente logins ativos do tipo CLIENTE.");
            }

            // Project access is granted to the selected logins before they are recorded as
            // accounting users, and this step runs outside the store lock.
            GarantirAcessoAoProjetoCentralContabil(usuariosSelecionados);

            lock (PdfAnalysisStoreLock)
            {
                // The cast makes the compiler pick the helper overload that takes a sequence of
                // logins instead of this action, whose parameter is a request object.
                SalvarUsuariosContabeisCentralContabil((IEnumerable<string>)usuariosSelecionados);
            }

            return Ok(new { ok = true, total = usuariosSelecionados.Count });
        }

        [HttpGet]
        public IActionResult BuscarUsuariosCentralContabil(string docId, string termo = "")
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário contábil pode selecionar o destinatário da publicação.");
            }

            // The CLIENTE filter runs before `Take(30)`, so up to 30 clients are returned even
            // when the search also matches other user types.
            var usuarios = UsuariosCentralContabil(termo)
                .Where(item => string.Equals(item.Tipo, "CLIENTE", StringComparison.OrdinalIgnoreCase))
                .Take(30)
                .Select(item => new { item.Login, item.Nome, item.Tipo, Projeto = item.Empresa });

            return Ok(usuarios);
        }

        [HttpGet]
        public IActionResult ConfiguracaoUsuariosFinaisCentralContabil()
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário contábil pode definir os usuários finais.");
            }

            List<CentralContabilEmpresa> empresasLidas;
            lock (PdfAnalysisStoreLock)
            {
                empresasLidas = LerEmpresasCentralContabil();
            }

            // Each company's final-user logins are sorted case-insensitively and tagged `final`. A
            // company with no list yields an empty array instead of null.
            var empresas = empresasLidas
                .Select(item => new
                {
                    id = item.Id,
                    nome = item.Nome,
                    usuariosFinais = (item.UsuariosFinais ?? new List<string>())
                        .OrderBy(login => login, StringComparer.OrdinalIgnoreCase)
                        .Select(login => new
                        {
                            login,
                            tipo = "final"
                        })
                });

            return Ok(new
            {
                empresaSelecionada = (Session("lempresa") ?? "").Trim(),
                empresas
            });
        }

        [HttpGet]
        public IActionResult ContatosUsuariosFinaisCentralContabil(string empresaId)
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário contábil pode consultar os destinatários.");
            }

            CentralContabilEmpresa empresa;
            lock (PdfAnalysisStoreLock)
            {
                // The requested id is trimmed and matched ignoring case, against the same id
                // format that `CriarEmpresaCentralContabil` generates.
                empresa = LerEmpresasCentralContabil()
                    .FirstOrDefault(item => string.Equals(item.Id, (empresaId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            }

            if (empresa == null)
            {
                return NotFound("Empresa não encontrada.");
            }

            // The user list is indexed by login so that each recipient's display name can be found
            // in one lookup.
            var usuarios = UsuariosCentralContabil("")
                .ToDictionary(item => item.Login, item => item, StringComparer.OrdinalIgnoreCase);
            var destinatarios = (empresa.UsuariosFinais ?? new List<string>())
                .Where(login => !string.IsNullOrWhiteSpace(login))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(login => login, StringComparer.OrdinalIgnoreCase)
                .Select(login =>
                {
                    usuarios.TryGetValue(login, out var usuario);
                    // Email and WhatsApp are read per login and passed through `decifrar` before
                    // use. Blank or missing values end up as empty strings.
                    var email = decifrar(Strings.Trim(readu("email", login)), false, false, "");
                    // Every non-digit is stripped from the WhatsApp value, so "(12) 345-678"
                    // becomes "12345678".
                    var whatsapp = Regex.Replace(decifrar(Strings.Trim(readu("whatsapp", login)), false, false, "") ?? "", @"\D", "");
                    return new
                    {
                        login,
                        nome = string.IsNullOrWhiteSpace(usuario.Nome) ? login : usuario.Nome,
                        email = email ?? "",
                        whatsapp
                    };
                });

            return Ok(new
            {
                empresaNome = empresa.Nome,
                destinatarios
            });
        }

        [HttpGet]
        public IActionResult ConfiguracaoEmpresasCentralContabil()
        {
            string usuario = Session("login");
            bool operador = OperadorCentralContabil(usuario);

            List<CentralContabilEmpresa> empresas;
            List<string> meses;
            List<PdfUploadRecord> documentos;
            List<CentralContabilIndicadorFonte> indicadoresFonte;
            List<CentralContabilPeriodoFonte> periodosFonte;
            lock (PdfAnalysisStoreLock)
            {
                empresas = LerEmpresasCentralContabil();
                meses = LerMesesCentralContabil();
                documentos = LerRegistros();
                indicadoresFonte = LerIndicadoresFonteDadosCentralContabil();
                periodosFonte = LerPeriodosFonteDadosCentralContabil();
                foreach (var doc in documentos)
                {
                    // A document without an explicit folder month is placed by its timestamp,
                    // formatted as four-digit year, hyphen, two-digit month, the same shape that
                    // `CriarMesCentralContabil` accepts.
                    var mes = string.IsNullOrWhiteSpace(doc.MesAnoPasta) ? doc.DataHora.ToString("yyyy-MM") : doc.MesAnoPasta;
                    if (!meses.Contains(mes, StringComparer.Ordinal))
                    {
                        meses.Add(mes);
                    }
                }
                // Months found in documents are saved back to the month list. Months that come
                // only from data-source periods, added next, appear in this response but are not
                // saved.
                SalvarMesesCentralContabil(meses);
                foreach (var periodo in periodosFonte)
                {
                    if (!meses.Contains(periodo.AnoMes, StringComparer.Ordinal))
                    {
                        meses.Add(periodo.AnoMes);
                    }
                }
                // Ordinal descending order works as newest-first because every key has the fixed
                // year-month shape.
                meses = meses
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(item => item, StringComparer.Ordinal)
                    .ToList();

                // Callers who are neither administrators nor operators see only the companies
                // whose final-user list contains their own login.
                if (!PodeGerenciarUsuariosContabeisCentralContabil() && !operador)
                {
                    empresas = empresas
                        .Where(item => (item.UsuariosFinais ?? new List<string>())
                            .Contains(usuario, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                }
            }

            return Ok(new
            {
                operador,
                marcaRelatorio = MarcaRelatorioCentralContabil(),
                empresas = empresas.Select(item => new
                {
                    item.Id,
                    item.Nome,
                    codigoExterno = operador ? item.CodigoExterno : "",
                    erp = operador ? item.Erp : "",
                    integracaoErp = operador && !string.IsNullOrWhiteSpace(item.CodigoExterno),
                    possuiPlanoContas = item.PossuiPlanoContas,
                    indicadoresFonte = indicadoresFonte.Count(indicador => string.Equals(indicador.EmpresaId, item.Id, StringComparison.OrdinalIgnoreCase)),
                    periodosFonte = periodosFonte
                        .Where(periodo => string.Equals(periodo.EmpresaId, item.Id, StringComparison.OrdinalIgnoreCase)
                            && (operador || periodo.Liberado != false))
                        .Select(periodo => periodo.AnoMes)
                        .Distinct(StringComparer.Ordinal)
                        .OrderByDescending(periodo => periodo, StringComparer.Ordinal),
                    periodosFonteBloqueados = periodosFonte
                        .Where(periodo => string.Equals(periodo.EmpresaId, item.Id, StringComparison.OrdinalIgnoreCase)
                            && periodo.Liberado == false)
                        .Select(periodo => periodo.AnoMes)
                        .Distinct(StringComparer.Ordinal)
                        .OrderByDescending(periodo => periodo, StringComparer.Ordinal),
                    visivelMenu = EmpresaVisivelMenuCentralContabil(item)
                        || documentos.Any(doc => string.Equals(doc.EmpresaPastaId, item.Id, StringComparison.OrdinalIgnoreCase)),
                    removivel = operador && !documentos.Any(doc => string.Equals(doc.EmpresaPastaId, item.Id, StringComparison.OrdinalIgnoreCase))
                }),
                meses
            });
        }

        [HttpPost]
        public IActionResult CriarEmpresaCentralContabil([FromBody] CentralContabilEmpresaRequest request)
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário CLIENTE normal pode criar empresas.");
            }

            string nome = (request?.Nome ?? "").Trim();
            if (nome.Length < 2 || nome.Length > 120)
            {
                return BadRequest("Informe um nome de empresa entre 2 e 120 caracteres.");
            }

            CentralContabilEmpresa empresa;
            lock (PdfAnalysisStoreLock)
            {
                var empresas = LerEmpresasCentralContabil();
                // The duplicate-name check ignores case and runs inside the lock, so two
                // concurrent requests cannot both create the same name.
                if (empresas.Any(item => string.Equals(item.Nome, nome, StringComparison.OrdinalIgnoreCase)))
                {
                    return BadRequest("Já existe uma empresa com esse nome.");
                }

                empresa = new CentralContabilEmpresa
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Nome = nome,
                    DataHora = DateTime.Now,
                    VisivelMenu = true
                };
                empresas.Add(empresa);
                SalvarEmpresasCentralContabil(empresas);
            }

            return Ok(new { id = empresa.Id, nome = empresa.Nome });
        }

        [HttpPost]
        public IActionResult ExcluirEmpresaCentralContabil([FromBody] CentralContabilEmpresaRequest request)
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Sem permissão para excluir empresas.");
            }

            string id = (request?.Id ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest("Selecione uma empresa.");
            }

            lock (PdfAnalysisStoreLock)
            {
                var empresas = LerEmpresasCentralContabil();
                CentralContabilEmpresa empresa = empresas.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
                if (empresa == null)
                {
                    return NotFound("Empresa não encontrada.");
                }

                var documentos = LerRegistros();
                // Deletion is refused with 409 while any document references the company, which
                // keeps documents from pointing to a missing company.
                if (documentos.Any(doc => string.Equals(doc.EmpresaPastaId, id, StringComparison.OrdinalIgnoreCase)))
                {
                    return StatusCode(409, "Esta empresa possui documentos. Exclua ou transfira todos os documentos antes de remover a empresa.");
                }

                // The company's final users are merged into the standalone final-user set before
                // the company is removed, so those logins are not lost. The set is saved before
                // the company list.
                var usuariosFinais = LerUsuariosFinaisCentralContabil();
                usuariosFinais.UnionWith(empresa.UsuariosFinais ?? new List<string>());
                SalvarUsuariosFinaisCentralContabil(usuariosFinais);

                empresas.Remove(empresa);
                SalvarEmpresasCentralContabil(empresas);
            }

            return Ok(new { ok = true });
        }

        [HttpPost]
        public IActionResult CriarMesCentralContabil([FromBody] CentralContabilMesRequest request)
        {
            if (!OperadorCentralContabil(Session("login")))
            {
                return StatusCode(403, "Somente o usuário CLIENTE normal pode criar meses.");
            }

            string mesAno = (request?.MesAno ?? "").Trim();
            // The pattern accepts only years 2000–2099 and months 01–12 with a leading zero, so
            // values such as "2025-1" or month "13" are rejected.
            if (!Regex.IsMatch(mesAno, @"^20\d{2}-(0[1-9]|1[0-2])$"))
            {
                return BadRequest("Informe um mês válido.");
            }

            lock (PdfAnalysisStoreLock)
            {
                var meses = LerMesesCentralContabil();
                // Months are compared with ordinal (case-sensitive) matching, which is enough for
                // this digit-only format.
                if (meses.Contains(mesAno, StringComparer.Ordinal))
                {
                    return BadRequest("Este mês já foi criado.");
                }

                meses.Add(mesAno);
                SalvarMesesCentralContabil(meses);
            }

            return Ok(new { mesAno });
        }




        /// <summary>
        /// A missing file and a file containing JSON `null` both give an empty list, so callers
        /// never receive null. Malformed JSON is not caught here.
        /// </summary>
        private List<PdfUploadRecord> LerRegistros()
        {
            string caminho = JsonPath();
            if (!System.IO.File.Exists(caminho))
            {
                return new List<PdfUploadRecord>();
            }
            var json = System.IO.File.ReadAllText(caminho);
            return System.Text.Json.JsonSerializer.Deserialize<List<PdfUploadRecord>>(json) ?? new List<PdfUploadRecord>();
        }

        private void SalvarRegistros(List<PdfUploadRecord> lista)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(lista, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            string caminho = JsonPath();
            // The JSON is written to a sibling `.tmp` file and then moved over the real file with
            // overwrite enabled, so readers see either the old content or the new content, never a
            // partly written file.
            string temporario = caminho + ".tmp";
            System.IO.File.WriteAllText(temporario, json);
            System.IO.File.Move(temporario, caminho, true);
        }

        /// <summary>
        /// Returns a document to the unpublished state by clearing the flag, the publisher and the
        /// publication time together, so none of them is left stale. A null record is ignored.
        /// </summary>
        private static void MarcarCentralContabilComoRascunho(PdfUploadRecord registro)
        {
            if (registro == null)
            {
                return;
            }

            registro.Publicado = false;
            registro.PublicadoPor = "";
            registro.DataHoraPublicacao = null;
        }




        #endregion
}
}

/*
 * Reads, writes, deletes and lists HTML fragments stored as files under
 * empresa/intranet/modulo/custom. Each file action checks the name and both folder segments first,
 * and answers 400 before touching disk if a check fails. Get and Delete return 404 for a missing
 * file, and List returns an empty list for a missing folder. Post creates the folder when needed
 * and overwrites any existing file.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace SeuProjeto.Controllers;

[ApiController]
[Route("custom")]
public class CustomComponentController : ControllerBase
{
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<CustomComponentController> _logger;

    public CustomComponentController(IWebHostEnvironment env, ILogger<CustomComponentController> logger)
    {
        _env = env;
        _logger = logger;
    }

    /// <summary>
    /// Uses the content root when no web root is set; only List uses this folder.
    /// </summary>
    private string GetFolder() =>
        Path.Combine(_env.WebRootPath ?? _env.ContentRootPath, "custom");

    /// <summary>
    /// Allows only letters, digits, underscore and hyphen, 1 to 100 characters, so "custom_abc123"
    /// passes and "a.b" fails.
    /// </summary>
    private static bool NomeValido(string nome) =>
        !string.IsNullOrWhiteSpace(nome) &&
        System.Text.RegularExpressions.Regex.IsMatch(nome, @"^[a-zA-Z0-9_\-]{1,100}$");

    /// <summary>
    /// Rejects ".", "..", slashes and platform-invalid filename characters, so each value stays a
    /// single directory name.
    /// </summary>
    private static bool SegmentoValido(string segmento) =>
        !string.IsNullOrWhiteSpace(segmento) &&
        segmento != "." && segmento != ".." &&
        segmento.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        segmento.IndexOfAny(new[] { '/', '\\' }) < 0;

    // GET /custom/custom_abc123.html
    [HttpGet("{nome}.html")]
    public IActionResult Get(string nome, [FromQuery] string empresa, [FromQuery] string modulo)
    {
        if (!NomeValido(nome)) return BadRequest("Nome inválido.");
        if (!SegmentoValido(empresa) || !SegmentoValido(modulo)) return BadRequest("Empresa ou módulo inválido.");

        // This is a relative path, resolved against the process's current directory. For example,
        // empresa "acme" and modulo "vendas" give acme/intranet/vendas/custom/nome.html.
        string folder = empresa + @"/intranet/" + modulo + @"/custom";
        string path = Path.Combine(folder, $"{nome}.html");

        if (!System.IO.File.Exists(path)) return NotFound();

        string html = System.IO.File.ReadAllText(path);
        return Content(html, "text/html; charset=utf-8");
    }

    // POST /custom/custom_abc123.html  body: HTML
    [HttpPost("{nome}.html")]
    public async Task<IActionResult> Post(string nome, string empresa, string modulo)
    {
        if (!NomeValido(nome)) return BadRequest("Nome inválido.");
        if (!SegmentoValido(empresa) || !SegmentoValido(modulo)) return BadRequest("Empresa ou módulo inválido.");

        string html;
        using (var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8))
            html = await reader.ReadToEndAsync();

        if (string.IsNullOrWhiteSpace(html)) return BadRequest("HTML vazio.");

        string folder = empresa + @"/intranet/" + modulo + @"/custom";
        Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, $"{nome}.html");
        await System.IO.File.WriteAllTextAsync(path, html, System.Text.Encoding.UTF8);

        // Bytes is html.Length, the UTF-16 character count, which can differ from the UTF-8 size
        // on disk.
        _logger.LogInformation("CustomComponent salvo: {Nome} ({Bytes} bytes)", nome, html.Length);
        return Ok(new { ok = true, nome = $"{nome}.html", bytes = html.Length });
    }

    // DELETE /custom/custom_abc123.html
    [HttpDelete("{nome}.html")]
    public IActionResult Delete(string nome, string empresa, string modulo)
    {
        if (!NomeValido(nome)) return BadRequest("Nome inválido.");
        if (!SegmentoValido(empresa) || !SegmentoValido(modulo)) return BadRequest("Empresa ou módulo inválido.");

        string folder = empresa + @"/intranet/" + modulo + @"/custom";
        string path = Path.Combine(folder, $"{nome}.html");

        if (!System.IO.File.Exists(path)) return NotFound();

        System.IO.File.Delete(path);
        _logger.LogInformation("CustomComponent deletado: {Nome}", nome);
        return Ok(new { ok = true, deleted = $"{nome}.html" });
    }

    // GET /custom (lista todos os arquivos)
    [HttpGet("")]
    public IActionResult List()
    {
        string empresa = Request.Query["empresa"];
        string modulo = Request.Query["modulo"];
        // Both query values must be valid to choose the tenant folder; if either is missing or
        // invalid, the listing comes from GetFolder.
        string folder = SegmentoValido(empresa) && SegmentoValido(modulo)
            ? empresa + @"/intranet/" + modulo + @"/custom"
            : GetFolder();
        if (!Directory.Exists(folder)) return Ok(new { files = Array.Empty<string>() });

        // Returns each file's name, size in bytes and UTC last-write time, sorted by name.
        var files = Directory.GetFiles(folder, "*.html")
            .Select(f => new { name = Path.GetFileName(f), size = new FileInfo(f).Length, modified = new FileInfo(f).LastWriteTimeUtc })
            .OrderBy(f => f.name)
            .ToArray();

        return Ok(new { files });
    }
}

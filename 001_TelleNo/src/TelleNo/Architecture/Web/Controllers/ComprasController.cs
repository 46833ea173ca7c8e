/*
 * Serves authenticated sessions' purchase documents over HTTP, with endpoints to list, fetch,
 * create and save them. Each endpoint first checks the session, then builds a fresh ComprasStore
 * and scopes every call by the session's company and module values. Write endpoints require an
 * antiforgery token, which clients fetch from the token endpoint beforehand. Store exceptions are
 * turned into 400 or 409 JSON errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers {
    public sealed class AutomaticEditRequest { public string ModeloIA { get; set; } public string EsforcoIA { get; set; } public string DashboardId { get; set; } public string ItemName { get; set; } public string Message { get; set; } public string DraftId { get; set; } public List<ComponentCustomizationMessage> History { get; set; } }
    public class ComponentCustomizationStatusRequest { public string ComponentType { get; set; } }
    public sealed class ComponentCustomizationTalkRequest : ComponentCustomizationStatusRequest { public string ModeloIA { get; set; } public string EsforcoIA { get; set; } public string Message { get; set; } public List<ComponentCustomizationMessage> History { get; set; } }
    public sealed class ComponentCustomizationMessage { public string Role { get; set; } public string Content { get; set; } }
    public sealed class ComponentCustomizationSaveRequest : ComponentCustomizationStatusRequest { public string DraftId { get; set; } public string DashboardId { get; set; } public string ItemName { get; set; } }
    public sealed class ComponentGridLayoutRequest { public string[] Order { get; set; } }

    /// <summary>
    /// Responses are marked no-store so session-scoped data is not cached by browsers or proxies.
    /// </summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public sealed class ComprasController : BaseController {
        private IAntiforgery _antiforgery;

        public ComprasController(IAntiforgery antiforgery) {
            _antiforgery = antiforgery;
        }

        /// <summary>
        /// Serializes documents with camelCase property names, so Obter, Criar and Salvar return
        /// the same JSON shape.
        /// </summary>
        IActionResult Documento(TelleNo.Services.CompraDocumento doc) {
            return new JsonResult(doc, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        }


        /// <summary>
        /// Builds a new store on every access. The database path resolves "BIWebIAdb/compras.db"
        /// beside the parent of mpathr(); for example, "C:\app\web" gives
        /// "C:\app\BIWebIAdb\compras.db".
        /// </summary>
        TelleNo.Services.ComprasStore Store => new TelleNo.Services.ComprasStore(Path.GetFullPath(Path.Combine(mpathr(), "..", "BIWebIAdb", "compras.db")));
        /// <summary>
        /// All three session values must be present and non-blank; a whitespace-only value counts
        /// as missing.
        /// </summary>
        bool Autenticado => !string.IsNullOrWhiteSpace(Session("login")) && !string.IsNullOrWhiteSpace(Session("lempresa")) && !string.IsNullOrWhiteSpace(Session("modulo"));

        [HttpGet("/DefaultWeb/Compras/token")]
        public IActionResult Token() {
            if (!Autenticado) return Unauthorized();
            // GetAndStoreTokens also sets the paired cookie token. The client must send this
            // RequestToken on POST and PUT, where ValidateAntiForgeryToken checks it.
            return Ok(new { token = _antiforgery.GetAndStoreTokens(HttpContext).RequestToken });
        }

        [HttpGet("/DefaultWeb/Compras")]
        public IActionResult Listar(int pagina = 0) {
            if (!Autenticado) return Unauthorized();
            return Ok(Store.Listar(Session("lempresa"), Session("modulo"), pagina));
        }

        [HttpGet("/DefaultWeb/Compras/{id}")]
        public IActionResult Obter(string id) {
            if (!Autenticado) return Unauthorized();
            var doc = Store.Obter(Session("lempresa"), Session("modulo"), id);
            // A null result from the store means 404. The cast gives both branches of the
            // conditional a common type.
            return doc == null ? (IActionResult)NotFound() : Documento(doc);
        }

        [HttpPost("/DefaultWeb/Compras")]
        [ValidateAntiForgeryToken]
        [RequestSizeLimit(4000000)]
        public IActionResult Criar([FromBody] TelleNo.Services.CompraDocumento doc, bool permitirDuplicados = false, bool preservarPropostas = false) {
            if (!Autenticado) return Unauthorized();
            if (!ModelState.IsValid) return BadRequest(new { error = "Dados inválidos para exportação." });
            try {
                return Documento(Store.Criar(Session("lempresa"), Session("modulo"), Session("login"), doc, permitirDuplicados, preservarPropostas));
            }
            catch (TelleNo.Services.ComprasEmAbertoException ex) {
                // A 409 response carries both the message and the store's conflict list, using the
                // same camelCase naming as Documento.
                return new JsonResult(new { error = ex.Message, conflitos = ex.Conflitos }, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }) { StatusCode = 409 };
            }
            catch (ArgumentException ex) {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPut("/DefaultWeb/Compras/{id}")]
        [ValidateAntiForgeryToken]
        [RequestSizeLimit(4000000)]
        public IActionResult Salvar(string id, [FromBody] TelleNo.Services.CompraDocumento doc) {
            if (!Autenticado) return Unauthorized();
            if (!ModelState.IsValid) return BadRequest(new { error = "Dados inválidos para salvar a cotação." });
            try {
                // A null result means no document with that id exists for the session's company
                // and module, so 404. An ArgumentException maps to 400 and an
                // InvalidOperationException to 409.
                var salvo = Store.Salvar(Session("lempresa"), Session("modulo"), id, doc);
                return salvo == null ? (IActionResult)NotFound() : Documento(salvo);
            }
            catch (ArgumentException ex) {
                return BadRequest(new { error = ex.Message });
            }
            catch (InvalidOperationException ex) {
                return Conflict(new { error = ex.Message });
            }
        }
}

}

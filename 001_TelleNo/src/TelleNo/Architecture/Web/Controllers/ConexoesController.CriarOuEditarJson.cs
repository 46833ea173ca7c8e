using DevExpress.XtraReports.Web.WebDocumentViewer;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        public IActionResult CriarOuEditarJson(string nome, string vtipoconexao = "json")
        {
            // Runs before CriarOuEditar so the JSON option fields exist when the editor loads.
            EnsureJsonOptionsSchema();
            var result = CriarOuEditar(nome, "json");
            // Only a view result is swapped for the JSON page; redirects and other results are
            // returned unchanged.
            if (result is ViewResult)
            {
               // Se CriarOuEditar recebe nome e não la nada devolve CriarOuEditar.cshtml, para isso forçamos o json.
                return View("CriarOuEditarJson");
            }
            return result;
        }
    }
}

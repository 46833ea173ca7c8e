using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{

    public partial class DefaultController : BaseController
    {
        /// <summary>
        /// The old BI grid screen (a module with usarversaoantiga): without a logged-in session it
        /// ends the session flow; otherwise it takes the module of the query into the context, reads
        /// the module's fields and calculated fields as the data dictionary screen does, keeps them in
        /// the context ("||"-separated "**" specs, as custom_load parses them) and renders the Default
        /// view with the module's layout options.
        /// </summary>
        [HttpGet("Default")]
        public IActionResult Default()
        {
            var modulo = Request.Query["modulo"].ToString();
            if (String.IsNullOrWhiteSpace(modulo)) modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            if (String.IsNullOrWhiteSpace(ContextManager.GetValue("login")))
                return RedirectToAction("modulos_sair", "modulos_sair");
            ContextManager.SetValue("modulo", modulo);

            if (validacao() == "-2")
            {
                respwrite("Licenciamento inválido.", false);
                // The message is the answer: the response has started, so no view can follow it.
                return new EmptyResult();
            }

            // The dictionary screen fills ViewBag.fields and ViewBag.fieldsc (and the date labels) in this ViewData.
            new DicionarioBIController { ControllerContext = ControllerContext, ViewData = ViewData }.DicionarioBI();
            ContextManager.SetValue("vfields", Convert.ToString(ViewBag.fields));
            ContextManager.SetValue("vfieldsc", Convert.ToString(ViewBag.fieldsc));

            foreach (var opcao in new[] { "areaselecao", "bloquear", "mostrarncampos", "fixarexp", "monetario" })
                ViewData[opcao] = sbool(readap(opcao, modulo));
            ViewBag.culture = idioma();
            ViewBag.modulo = modulo;
            return View("Default");
        }
    }
}

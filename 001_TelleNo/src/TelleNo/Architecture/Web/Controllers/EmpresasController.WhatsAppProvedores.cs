/*
 * Adds a private method with an empty body to the EmpresasController partial class, so calling it
 * does nothing.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
        private void EnsureNumerosWhatsAppProvedores()
        {
        }
    }
}

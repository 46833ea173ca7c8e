namespace TelleNo.Architecture.Web.Controllers
{

    public partial class DefaultController : BaseController
    {
    }
}

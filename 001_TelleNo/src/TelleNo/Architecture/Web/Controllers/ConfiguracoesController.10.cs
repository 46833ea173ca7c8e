using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using RestSharp;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConfiguracoesController : BaseController
    {
    }
}

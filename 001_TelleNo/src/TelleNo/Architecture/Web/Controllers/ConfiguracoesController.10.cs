using TelleNo.Architecture.Core;
using TelleNo.Architecture.Core.Infra;
using TelleNo.Architecture.Web.Helpers;
using TelleNo.Architecture.Web.Identity;
using TelleNo.Architecture.Web.Identity.Model;
using TelleNo.Architecture.Web.Middleware;
using TelleNo.Architecture.Web.ViewModels;
using DevExpress.Dashboard.Web.Controllers.Models;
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

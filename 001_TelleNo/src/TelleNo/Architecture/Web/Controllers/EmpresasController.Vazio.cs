using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using System.Drawing.Imaging;
using System.Data.SqlClient;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class EmpresasController : BaseController
    {
    }
}

using Docnet.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Localization;
using SixLabors.ImageSharp;
using ExcelDataReader;
using Newtonsoft.Json.Converters;
using Microsoft.AspNetCore.Hosting;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Html;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ViewAplicativosController : BaseController
    {

    }
}

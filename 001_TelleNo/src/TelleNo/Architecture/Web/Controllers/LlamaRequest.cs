using Newtonsoft.Json;
// 👇 só existe com ASP.NET Core
#if NETCOREAPP
using Microsoft.AspNetCore.Html;
using Microsoft.Extensions.Primitives;
#endif
using System.Web;

namespace TelleNo.Architecture.Web.Controllers;

public class DFiltros
{
    public Microsoft.AspNetCore.Mvc.Rendering.SelectList tfiltro { get; set; }
}

public class CopyResult
{
    public bool Status { get; set; }
    public int Total { get; set; }
    public string message { get; set; }
}

public class Linha3D
{
    public string Mes { get; set; }
    public string Vendedor { get; set; }
    public double? Valor { get; set; }
}

public class LlamaResponse
{
    public string content { get; set; }
    public bool stop { get; set; }
}

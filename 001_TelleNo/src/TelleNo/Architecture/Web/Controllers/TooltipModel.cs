/*
 * Data-only class pairing a Campo string with a Texto string; neither property is validated.
 */
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
namespace TelleNo.Architecture.Web.Controllers
{
    public class TooltipModel
    {
        public string Campo { get; set; }
        public string Texto { get; set; }
    }
}

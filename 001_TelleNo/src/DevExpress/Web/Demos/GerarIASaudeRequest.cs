/*
 * Plain data holder for one request: six settable string properties with no logic or validation,
 * so any of them may stay null.
 */
using System.Net.Http.Headers;
using System.Web;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DevExpress.Web.Demos
{
    public class GerarIASaudeRequest
    {
        public string Pergunta { get; set; }
        public string Prompt { get; set; }
        public string historico { get; set; }
        public string Indicadores { get; set; }
        public string Resultado { get; set; }
        public string tp { get; set; }
    }
}

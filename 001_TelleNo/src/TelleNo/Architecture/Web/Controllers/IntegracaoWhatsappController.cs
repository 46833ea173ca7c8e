/*
 * Data-only classes for a session start request; StartSessionPayload nests an optional
 * ProxyConfig, and Newtonsoft serialization with default settings emits these lowercase property
 * names unchanged.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using RestSharp;
using System.Dynamic;
using System.Net.Http;
namespace TelleNo.Architecture.Web.Controllers
{
    public class StartSessionPayload
    {
        public string webhook { get; set; }
        /// <summary>
        /// Nullable, so it can be left unset instead of defaulting to zero.
        /// </summary>
        public int? autoClose { get; set; }
        public bool waitQrCode { get; set; }
        public ProxyConfig proxy { get; set; }
    }

    public class ProxyConfig
    {
        public string url { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }
}

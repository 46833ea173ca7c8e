/*
 * Gestao-area controller whose constructor reads the GMail:Password setting and the connection
 * string named by ConnectionStringModel.conntgosext() from configuration. Each instance also holds
 * its own GestaoModels helper.
 */
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using VelleMex.Areas.Administracao.Models;
using ExcelDataReader;
using Hangfire;
using IA.Models.Data;
using DrasaTix.Areas.Administracao.Controllers;
using DrasaTix.Areas.Gestao.Models;
using DrasaTix.Models.Acessorios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;

namespace VelleMex.Areas.Gestao.Controllers
{
    [Area("Gestao")]

    public class GestaoController : Controller
    {
        string connection;
        string GMailer;

        /// <summary>
        /// Each controller instance gets its own GestaoModels.
        /// </summary>
        GestaoModels gtcGestaoModels = new GestaoModels();

        public GestaoController(IConfiguration Configuration)
        {
            // Value is null when the GMail:Password key is absent.
            GMailer = Configuration.GetSection("GMail:Password").Value;
            connection = Configuration.GetConnectionString(ConnectionStringModel.conntgosext());
        }

    }
}

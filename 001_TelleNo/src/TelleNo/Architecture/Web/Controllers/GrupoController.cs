/*
 * Holds group data in two shapes: GrupoItem always has an integer order and a name, while
 * GrupoInput's fields can be left unset as null.
 */
using System.Data.SQLite;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    // Controllers/GrupoController.cs

    public class GrupoItem
    {
        public int Ordemg { get; set; }
        public string Nome { get; set; } = "";
    }

    public class GrupoInput
    {
        public string? nome { get; set; }
        /// <summary>
        /// Nullable, so an omitted ordemg stays null rather than defaulting to 0.
        /// </summary>
        public int? ordemg { get; set; }
    }
}

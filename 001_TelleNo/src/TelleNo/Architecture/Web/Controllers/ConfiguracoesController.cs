/*
 * Partial MVC controller deriving from BaseController that stores the web host environment passed
 * to its constructor.
 */
using TelleNo.Architecture.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class ConfiguracoesController : BaseController {
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;

        /// <summary>
        /// The field is readonly, so this assignment is the only one the environment reference ever
        /// gets.
        /// </summary>
        public ConfiguracoesController(Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) {
            _env = env;
        }
    }
}

/*
 * Renders the general export scheduling configuration page after looking up a user name.
 * ConfigurarAgendamentoModel builds the stored-procedure call text from a fixed control name. The
 * call runs through a new DaoBasicsModel, and the first returned column goes into
 * ViewData["NomeUsuario"].
 */
#pragma warning disable CS1591

using IA.Models.Data;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using DrasaTix.Areas.Gestao.Models;
using IA.Models.TablesModel;

namespace VelleMex.Areas.Gestao.Controllers
{
    [Area("Gestao")]
    public class ConfigurarAgendamentoController : Controller
    {
        public ConfigurarAgendamentoController(IConfiguration Configuration)
        {
        }

        [HttpGet]
        public IActionResult ConfigurarAgendamentoExportacaoGeral()
        {
            ConfigurarAgendamentoModel config = new ConfigurarAgendamentoModel();
            DaoBasicsModel dao = new DaoBasicsModel();

            dao.cmd = dao.conn.CreateCommand();
            dao.cmd.CommandText = config.gtcUsuarioAcessoPlataformaGeral("CONFIGURAR_AGENDAMENTO_EXPORTACAO_GERAL");
            dao.dr = dao.cmd.ExecuteReader();

            while (dao.dr.Read())
            {

                UsuarioTable Usuario = new UsuarioTable();

                // The first column must hold a non-null string for GetString to succeed.
                Usuario.cnomecompleto = dao.dr.GetString(0);

                ViewData["NomeUsuario"] = Usuario.cnomecompleto;

                // Only the first row is used, and with no rows NomeUsuario stays unset.
                break;

            }

            dao.dr.Close();
            dao.conn.Close();

            return View();

        }

    }
}

#pragma warning restore CS1591

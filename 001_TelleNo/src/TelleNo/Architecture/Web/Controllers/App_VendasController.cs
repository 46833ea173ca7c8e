/*
 * Defines request shapes for creating items (a name, an app type and a list of items) and an MVC
 * controller action. The action lays out an in-memory table, opens a SQL Server connection, runs a
 * command on it, and then renders its default view.
 */
using DevExpress.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using System.Data.Common;
using System.Collections.Generic;
using Microsoft.AspNetCore.Routing;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;


namespace TelleNo.Architecture.Web.Controllers {
    /// <summary>
    /// Request shape carrying a name, app type, segment and a list of short-keyed items.
    /// </summary>
    public class CriarTodosIAInput {
        public string Nome { get; set; }
        public string tipoApp { get; set; }
        public string segmento { get; set; }
        public List<ItemIAInput> itens { get; set; }
    }
    public class ItemIAInput {
        public string n { get; set; }
        public string t { get; set; }
    }
    /// <summary>
    /// Unlike CriarTodosIAInput this shape has no segment. Each item carries key, type, name,
    /// iaType, group and template strings.
    /// </summary>
    public class CriarSelecionadosInput {
        public string Nome { get; set; }
        public string tipoApp { get; set; }
        public List<ItemSelecionadoInput> itens { get; set; }
    }
    public class ItemSelecionadoInput {
        public string key { get; set; }
        public string tipo { get; set; }
        public string nome { get; set; }
        public string iaType { get; set; }
        public string grupo { get; set; }
        public string template { get; set; }
    }

    public class App_VendasController : BaseController {

        /// <summary>
        /// Set once by the constructor through dependency injection.
        /// </summary>
        private IHttpContextAccessor _httpContextAccessor;
        public App_VendasController(IHttpContextAccessor httpContextAccessor) {
            _httpContextAccessor = httpContextAccessor;
        }

        [HttpGet("App_Vendas")]
        public IActionResult App_Vendas(string lempresa) {
            

            // Trusted_Connection signs in with the Windows identity of the running process.
            // TrustServerCertificate accepts the server certificate without validating its chain.
            string connectionString = "Data Source=db-server.example\\SQL2014;" +
                          "Initial Catalog=vendas_demo;Persist Security Info=true;" +
                          "Trusted_Connection=True;TrustServerCertificate=True";


            // Layout: a product key and two month labels, then three double columns for mesbase
            // and three for mesanalisar.
            DataTable ResultTable = new DataTable();
            ResultTable.Columns.Add("produto", typeof(string));

            ResultTable.Columns.Add("mesbase", typeof(string));
            ResultTable.Columns.Add("mesanalisar", typeof(string));

            ResultTable.Columns.Add("mesbasevlr", typeof(double));
            ResultTable.Columns.Add("mesbaseqtd", typeof(double));
            ResultTable.Columns.Add("mesbaseunit", typeof(double));

            ResultTable.Columns.Add("mesanalisarvlr", typeof(double));
            ResultTable.Columns.Add("mesanalisarqtd", typeof(double));
            ResultTable.Columns.Add("mesanalisarunit", typeof(double));


            string query = "Select produto, ";

            // The using blocks dispose the command and connection, so the connection closes even
            // if Open or the command throws.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = new SqlCommand(query, connection))
                {
                    // Any SQL error surfaces as a SqlException thrown out of the action.
                    command.ExecuteNonQuery();                                        
                }
            }

            
            // Renders the view matching the action name, with no model.
            return View();
        }


    }
}

/*
 * Loads the portal control record keyed CALENDARIO_FINANCIALBUDGET_ID and renders the
 * CalendarioFinancialBudget view with it. ControlesPortalModel.gtcControlesPortalID supplies the
 * query text, which runs on a new DaoBasicsModel, and the first row is mapped into a
 * ControlesPortalTable. The finally block closes the reader and the connection on every exit path,
 * including the early return from inside the read loop.
 */
using System.Data.SqlClient;
using System.Text;
using DevExpress.DataProcessing;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IA.Models.TablesModel;
using DrasaTix.Areas.Gestao.Models;
using IA.Models.Data;

namespace VelleMex.Areas.Gestao.Controllers
{
    [Area("Gestao")]
    public class FinancialBudgetController : Controller
    {
        string connection;

        public FinancialBudgetController(IConfiguration Configuration)
        {

            connection = Configuration.GetConnectionString(ConnectionStringModel.conntgosext());

        }

        [HttpGet]
        public IActionResult ChamarCalendarioFinancialBudget()
        {

            ControlesPortalModel Portal = new ControlesPortalModel();

            DaoBasicsModel dao = new DaoBasicsModel();

            try
            {

            dao.cmd = dao.conn.CreateCommand();
            dao.cmd.CommandText = Portal.gtcControlesPortalID("CALENDARIO_FINANCIALBUDGET_ID");

            dao.dr = dao.cmd.ExecuteReader();

            if (dao.dr.HasRows)
            {

                while (dao.dr.Read())
                {

                    ControlesPortalTable P = new ControlesPortalTable();

                    // Column order is fixed: 0–5 are strings, 6 is the bcarregaPadraord flag, and
                    // 7–18 are one flag for each month suffix from Jan to Dez. A NULL in any of
                    // these columns makes its Get call throw.
                    P.clabel = dao.dr.GetString(0);
                    P.ccontroller = dao.dr.GetString(1);
                    P.caction = dao.dr.GetString(2);
                    P.carea = dao.dr.GetString(3);
                    P.cnomereal = dao.dr.GetString(4);
                    P.cparametropesquisarel = dao.dr.GetString(5);
                    P.bcarregaPadraord = dao.dr.GetBoolean(6);
                    P.bcarregaPadraoordJan = dao.dr.GetBoolean(7);
                    P.bcarregaPadraoordFev = dao.dr.GetBoolean(8);
                    P.bcarregaPadraoordMar = dao.dr.GetBoolean(9);
                    P.bcarregaPadraoordAbr = dao.dr.GetBoolean(10);
                    P.bcarregaPadraoordMai = dao.dr.GetBoolean(11);
                    P.bcarregaPadraoordJun = dao.dr.GetBoolean(12);
                    P.bcarregaPadraoordJul = dao.dr.GetBoolean(13);
                    P.bcarregaPadraoordAgo = dao.dr.GetBoolean(14);
                    P.bcarregaPadraoordSet = dao.dr.GetBoolean(15);
                    P.bcarregaPadraoordOut = dao.dr.GetBoolean(16);
                    P.bcarregaPadraoordNov = dao.dr.GetBoolean(17);
                    P.bcarregaPadraoordDez = dao.dr.GetBoolean(18);

                    // Returning here keeps only the first row, and finally still closes the
                    // reader.
                    return View("CalendarioFinancialBudget", P);
                }
            }

            // This is reached when no rows come back, and the view then gets a null model.
            return View("CalendarioFinancialBudget");
            }
            finally
            {
                // The null check covers a failure before the reader is assigned.
                dao.dr?.Close();
                dao.conn.Close();
            }
        }

    }
}
